/*
 * Turns capture errors into a status, guidance and detail text for display by matching known
 * HRESULT codes, and holds one camera's moniker, name and capture object.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using CameraApp.Capture;

namespace CameraApp
{
    /// <summary>
    /// 收银看板摄像头健康分类
    /// </summary>
    public sealed class CameraCaptureIssue
    {
        public string Status { get; private set; }
        public string Guidance { get; private set; }
        public string Detail { get; private set; }

        private CameraCaptureIssue(string status, string guidance, string detail)
        {
            Status = status; Guidance = guidance; Detail = detail ?? string.Empty;
        }

        /// <summary>
        /// Unwraps an AggregateException to its base exception and classifies it by message and
        /// HRESULT; a null error yields the generic fallback with empty detail.
        /// </summary>
        public static CameraCaptureIssue FromException(Exception error)
        {
            var aggregate = error as AggregateException;
            if (aggregate != null) error = aggregate.GetBaseException();
            return FromError(error == null ? null : error.Message, error == null ? (int?)null : Marshal.GetHRForException(error));
        }

        /// <summary>
        /// Checks run in order and the first match wins; for example, a message containing
        /// 0x800700aa with no code is classified as busy. The access-denied and device-error cases
        /// prefix the detail with their code.
        /// </summary>
        public static CameraCaptureIssue FromError(string detail, int? code = null)
        {
            string text = detail ?? string.Empty;
            if (Matches(code, text, 0x80070005)) return new CameraCaptureIssue("摄像头访问被拒绝", "请允许桌面应用访问摄像头", "0x80070005 · " + text);
            if (Matches(code, text, 0x80070020) || Matches(code, text, 0x800700AA))
                return new CameraCaptureIssue("摄像头忙或被占用", "请关闭其他使用摄像头的软件", text);
            if (Matches(code, text, 0x8007001F))
                return new CameraCaptureIssue("摄像头设备工作异常", "请重插或换直连 USB 口", "0x8007001F · " + text);
            return new CameraCaptureIssue("摄像头采集失败", "先关闭其他相机软件，再重插 USB", text);
        }

        /// <summary>
        /// Matches either the code compared as unsigned, so a negative HRESULT equals the hex
        /// constant, or the code written as 0x and eight hex digits anywhere in the text, ignoring
        /// case.
        /// </summary>
        static bool Matches(int? code, string detail, uint expected)
        {
            return code.HasValue && unchecked((uint)code.Value) == expected ||
                   detail.IndexOf("0x" + expected.ToString("X8"), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// 摄像头设备信息
    /// </summary>
    public sealed class CameraDevice
    {
        public string Moniker { get; private set; }
        public string Name { get; private set; }
        public CameraCore Camera { get; private set; }

        /// <summary>
        /// Only code in this assembly can construct it.
        /// </summary>
        internal CameraDevice(string moniker, string name, CameraCore camera)
        {
            Moniker = moniker;
            Name = name;
            Camera = camera;
        }
    }
}
