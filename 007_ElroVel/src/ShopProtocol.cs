/*
 * Defines the request and response shapes for shop device commands, and the checks a request must
 * pass before it is used. A ShopCommand is checked through IsValid, which tests the request and
 * device ids and then ValidAction. ValidAction first rejects fields that belong to other actions,
 * then dispatches on Action to a per-action rule; the controlled volume forms go to
 * ControlledVolumeSetValid and ControlledVolumeStatusValid. The amount, name, remark and cursor
 * helpers are public statics, and SameOperation compares two commands field by field.
 * ShopResult.For starts a response that echoes the command's RequestId, and the remaining types
 * carry preview, stream and receipt data, some with their own Valid checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElroVel
{
    /// <summary>
    /// Holds one request's fields. Most are optional and apply only to certain actions, and
    /// ValidAction enforces this by returning false when a field is set for an action that does not
    /// use it.
    /// </summary>
    public sealed class ShopCommand
    {
        public string RequestId { get; set; }
        public string DeviceId { get; set; }
        public string Action { get; set; }
        public bool EnableLocationPermission { get; set; }
        public bool IncludeReceiptHours { get; set; }
        public string Name { get; set; }
        public string ExpectedName { get; set; }
        public long Deadline { get; set; }
        public int? Volume { get; set; }
        public bool? Muted { get; set; }
        public int ControlledVersion { get; set; }
        public int? ExpectedVolume { get; set; }
        public bool? ExpectedMuted { get; set; }
        public string ExpectedEndpointVersion { get; set; }
        public string VolumeOwnerVersion { get; set; }
        public SettingActor VolumeActor { get; set; }
        public string VolumeRequestId { get; set; }
        public string VolumeUndoOf { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Channel { get; set; }
        public string Status { get; set; }
        public string Cursor { get; set; }
        public int ReceiptId { get; set; }
        public string ExpectedRevision { get; set; }
        public string Amount { get; set; }
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
        public string ExpectedValue { get; set; }
        public string SettingChangeId { get; set; }
        public SettingActor SettingActor { get; set; }
        public bool SettingPhoneConfirmed { get; set; }
        public string MediaKey { get; set; }
        public VideoTransfer Video { get; set; }
        /// <summary>
        /// Marks the one video action that carries a chunk of a transfer; the VideoTransfer itself
        /// decides whether the chunk is valid.
        /// </summary>
        public bool IsVideoChunk { get { return Action == "video.chunk"; } }
        public string DesktopFrameId { get; set; }
        public bool DesktopDelta { get; set; }
        public string DesktopBaseFrameId { get; set; }
        public int? DesktopX { get; set; }
        public int? DesktopY { get; set; }
        public string DesktopDragId { get; set; }
        public string DesktopDragPhase { get; set; }
        public string DesktopStreamId { get; set; }
        public DesktopStreamPublish DesktopPublish { get; set; }
        public string[] Topics { get; set; }
        public string ReplaceToken { get; set; }
        public string AccountAuthorization { get; set; }
        public string AccountSubject { get; set; }
        /// <summary>
        /// Groups the three refresh-style actions. IsRead counts them as reads, and ValidAction
        /// accepts them without checking any further fields.
        /// </summary>
        public bool IsNotification
        {
            get { return Action == "profile.refresh" || Action == "account.refresh" || Action == "settings.profile"; }
        }
        public bool IsPointerMove
        {
            get { return Action == "desktop.move" || Action == "desktop.drag"; }
        }
        public bool IsDesktopInput
        {
            get { return Action == "desktop.click" || IsPointerMove; }
        }
        public bool IsDesktopStream
        {
            get { return Action == "desktop.stream.open" || Action == "desktop.stream.renew" || Action == "desktop.stream.close"; }
        }
        public bool IsPreview
        {
            get { return Action == "camera.read" || Action == "desktop.read"; }
        }
        public bool IsSupportHistoryRead
        {
            get { return Action == "support.receipt-playback" || Action == "support.expiry-notices"; }
        }
        /// <summary>
        /// Classifies the command as a read from the action name and flags alone, without checking
        /// validity. location.refresh counts only while EnableLocationPermission is false, and
        /// volume.status only when ControlledVersion is 1, so the same action name can fall on
        /// either side.
        /// </summary>
        public bool IsRead
        {
            get
            {
                return IsNotification || IsPreview || IsDesktopStream || IsSupportHistoryRead ||
                    (Action == "location.refresh" && !EnableLocationPermission) ||
                    Action == "shop.read" || Action == "device.read" || Action == "receipts.read" ||
                    Action == "control.read" || Action == "receipt.read" || Action == "receipt.context" ||
                    Action == "receipt.image" || Action == "changes.open" || Action == "settings.read" ||
                    (Action == "volume.status" && ControlledVersion == 1);
            }
        }
        /// <summary>
        /// RequestId must be a GUID in the hyphenated D format (8-4-4-4-12 hex groups); braces or
        /// the bare 32-digit form fail. DeviceId must be non-blank and at most 64 characters before
        /// any action rule runs.
        /// </summary>
        public bool IsValid()
        {
            Guid id;
            return Guid.TryParseExact(RequestId, "D", out id) &&
                !String.IsNullOrWhiteSpace(DeviceId) && DeviceId.Length <= 64 && ValidAction();
        }
        /// <summary>
        /// Works in two stages. Cross-field guards return false when a field is set for an action
        /// that does not use it, then a chain of per-action checks returns on the first action that
        /// matches. Any action not matched, including a null Action, reaches the final return
        /// false.
        /// </summary>
        private bool ValidAction()
        {
            // A stream id is allowed only on desktop input or stream actions, and it must be 32
            // hex digits without hyphens (N format).
            if (DesktopStreamId != null)
            {
                Guid o;
                if ((!IsDesktopInput && !IsDesktopStream) || !Guid.TryParseExact(DesktopStreamId, "N", out o)) return false;
            }
            // Publish details are accepted only on desktop.stream.open, and their path must name
            // the same stream id. A null DesktopStreamId fails the GUID parse inside
            // DesktopStreamPublish.Valid.
            if (DesktopPublish != null && (Action != "desktop.stream.open" ||
                !DesktopPublish.Valid(DesktopStreamId))) return false;
            // Renewing or closing a stream must say which stream, whereas open may omit the id.
            if ((Action == "desktop.stream.renew" || Action == "desktop.stream.close") &&
                DesktopStreamId == null) return false;
            // When input carries a stream id, the frame id must hold that same value, which ties
            // the click or move to the stream.
            if (IsDesktopInput && DesktopStreamId != null &&
                DesktopFrameId != DesktopStreamId) return false;
            // Receipt hours are requested only with device.read.
            if (IncludeReceiptHours && Action != "device.read") return false;
            // Outside the two volume actions, every volume field must stay unset and
            // ControlledVersion must be 0.
            if (Action != "volume.set" && Action != "volume.status") {
                if (ControlledVersion != 0 || Volume != null || Muted != null ||
                    ExpectedVolume != null || ExpectedMuted != null ||
                    ExpectedEndpointVersion != null || VolumeOwnerVersion != null ||
                    VolumeActor != null || VolumeRequestId != null ||
                    VolumeUndoOf != null) return false;
            }
            // A drag needs an N-format drag id and one of four exact phase strings. Any other
            // action must leave both drag fields null.
            if (Action == "desktop.drag") {
                Guid id;
                if (!Guid.TryParseExact(DesktopDragId, "N", out id) ||
                    (DesktopDragPhase != "start" && DesktopDragPhase != "move" &&
                     DesktopDragPhase != "end" && DesktopDragPhase != "cancel")) return false;
            } else if (DesktopDragId != null || DesktopDragPhase != null) return false;
            // Delta fields apply only to desktop.read. A base frame id requires DesktopDelta, but
            // DesktopDelta may be set without a base.
            if ((DesktopDelta || DesktopBaseFrameId != null) && Action != "desktop.read") return false;
            if (DesktopBaseFrameId != null) {
                Guid id;
                if (!DesktopDelta || !Guid.TryParseExact(DesktopBaseFrameId, "N", out id)) return false;
            }
            if (EnableLocationPermission && Action != "location.refresh") return false;
            if (SettingActor != null && !SettingActor.Valid()) return false;
            if (SettingPhoneConfirmed && Action != "settings.set" &&
                Action != "settings.undo") return false;
            if (SettingChangeId != null && Action != "settings.undo") return false;
            // Click, move and drag each need an N-format frame id and both coordinates within
            // ±0x10000 inclusive. Every other action must leave all three values null.
            if (Action == "desktop.click" || IsPointerMove) {
                Guid id;
                if (!Guid.TryParseExact(DesktopFrameId, "N", out id) || DesktopX == null ||
                    DesktopY == null || DesktopX < -0x10000 || DesktopX > 0x10000 ||
                    DesktopY < -0x10000 || DesktopY > 0x10000) return false;
            } else if (DesktopFrameId != null || DesktopX != null || DesktopY != null) return false;
            // The authorization and subject are accepted only on changes.open, and both must be 64
            // hex digits. Setting just one of them still fails, because the null one fails
            // ValidAuthorizationToken.
            if (AccountAuthorization != null || AccountSubject != null)
            {
                if (Action != "changes.open" || !ValidAuthorizationToken(AccountAuthorization) ||
                    !ValidAuthorizationToken(AccountSubject)) return false;
            }
            // Topics are allowed only on changes.open, and ChangeTopics.Valid checks the list with
            // its flag set to true.
            if (Topics != null)
            {
                if (Action != "changes.open" || !ChangeTopics.Valid(Topics, true)) return false;
            }
            // The replace token is limited to changes.open and must be exactly 64 hex digits in
            // either case.
            if (ReplaceToken != null)
            {
                if (Action != "changes.open" || ReplaceToken.Length != 64) return false;
                foreach (char c in ReplaceToken)
                    if (!Uri.IsHexDigit(c)) return false;
            }
            // Any action beginning with "video." is decided by the attached VideoTransfer alone.
            // Video data attached to any other action is rejected on the next line.
            if (Action != null && Action.StartsWith("video.", StringComparison.Ordinal))
                return Video != null && Video.Valid(Action);
            if (Video != null) return false;
            if (Action == "volume.status") return ControlledVolumeStatusValid();
            // These actions need nothing beyond the guards above.
            if (Action == "device.read" || Action == "location.refresh" ||
                IsNotification) return true;
            // Desktop reads, stream actions and pointer input must not carry a media key.
            if (Action == "desktop.read") return String.IsNullOrEmpty(MediaKey);
            if (IsDesktopStream) return String.IsNullOrEmpty(MediaKey);
            if (Action == "desktop.click" || IsPointerMove) return String.IsNullOrEmpty(MediaKey);
            // For camera.read an empty key passes; otherwise the key must be exactly 64 hex digits
            // in either case.
            if (Action == "camera.read")
            {
                if (String.IsNullOrEmpty(MediaKey)) return true;
                if (MediaKey.Length != 64) return false;
                foreach (char c in MediaKey) if (!Uri.IsHexDigit(c)) return false;
                return true;
            }
            if (Action == "receipt.context") return ReceiptId > 0;
            // Unlike camera.read, the key is required here, together with a positive receipt id.
            if (Action == "receipt.image")
            {
                if (ReceiptId <= 0 || MediaKey == null || MediaKey.Length != 64) return false;
                foreach (char c in MediaKey) if (!Uri.IsHexDigit(c)) return false;
                return true;
            }
            // An empty SettingKey passes and Cursor is not checked. The only other key allowed is
            // "catalog", with an optional non-negative integer cursor: "0" or "25" pass, while
            // "-1" or "abc" fail.
            if (Action == "settings.read")
            {
                int c;
                return String.IsNullOrEmpty(SettingKey) || (SettingKey == "catalog" &&
                    (String.IsNullOrEmpty(Cursor) || (Int32.TryParse(Cursor, out c) && c >= 0)));
            }
            // The guards above have already rejected a change id on any other action, so only this
            // action's id format is left to check.
            if (Action == "settings.undo")
            {
                Guid id;
                return Guid.TryParseExact(SettingChangeId, "N", out id);
            }
            // The key must be known to ScreenSetting.IsSettingKey. The new and expected values
            // must both be non-null and at most 512 characters, and empty strings are allowed.
            if (Action == "settings.set")
                return ScreenSetting.IsSettingKey(SettingKey) && SettingValue != null &&
                    SettingValue.Length <= 512 && ExpectedValue != null && ExpectedValue.Length <= 512;
            if (Action == "settings.action") return ScreenSetting.IsActionKey(SettingKey);
            if (Action == "shop.read" || Action == "screen.off" || Action == "screen.on" ||
                Action == "changes.open") return true;
            // The new name goes through ValidName. The expected name may be any non-null string of
            // at most 256 characters, including an empty one.
            if (Action == "shop.rename") return ValidName(Name) && ExpectedName != null && ExpectedName.Length <= 256;
            // Both Name and ExpectedName are checked as remarks, so each may be empty but must be
            // non-null, at most 80 characters and free of control characters.
            if (Action == "customer.remark") return ReceiptId > 0 && ValidRemark(Name) &&
                ValidRemark(ExpectedName);
            // A nonzero ControlledVersion switches to the controlled rules. The plain form needs
            // Volume or Muted, with Volume between 0 and 100, and no controlled fields: Volume 50
            // with Muted null passes, while Volume 101 fails.
            if (Action == "volume.set")
            {
                if (ControlledVersion != 0) return ControlledVolumeSetValid();
                return (Muted != null || Volume != null) &&
                    (Volume == null || (Volume >= 0 && Volume <= 100)) &&
                    ExpectedVolume == null && ExpectedMuted == null &&
                    ExpectedEndpointVersion == null && VolumeOwnerVersion == null &&
                    VolumeActor == null && VolumeRequestId == null && VolumeUndoOf == null;
            }
            if (Action == "receipt.read") return ReceiptId > 0;
            // Both actions need a positive receipt id and a 64-hex-digit revision. receipt.pending
            // also needs a valid Amount, while receipt.delete ignores Amount.
            if (Action == "receipt.delete" || Action == "receipt.pending")
            {
                if (ReceiptId <= 0 || ExpectedRevision == null || ExpectedRevision.Length != 64)
                    return false;
                foreach (char value in ExpectedRevision) if (!Uri.IsHexDigit(value)) return false;
                decimal ignored;
                return Action == "receipt.delete" || ValidAmount(Amount, out ignored);
            }
            // Playback names one receipt and its 64-hex-digit revision digest, and it must leave
            // the date range, filters and cursor unset.
            if (Action == "support.receipt-playback") return ReceiptId > 0 &&
                ValidDigest(ExpectedRevision) && From == null && To == null &&
                Channel == null && Status == null && Cursor == null;
            // This action needs ReceiptId 0 and a From/To pair in yyyy-MM-dd format, with To not
            // before From and fewer than 30 days between them, so the difference runs from 0 to 29
            // days. Using the same date for both passes.
            if (Action == "support.expiry-notices")
            {
                DateTime startDate;
                DateTime endDate;
                return ReceiptId == 0 && ExpectedRevision == null && Channel == null &&
                    Status == null && Cursor == null &&
                    DateTime.TryParseExact(From, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out startDate) &&
                    DateTime.TryParseExact(To, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out endDate) &&
                    endDate >= startDate && (endDate - startDate).Days < 30 &&
                    endDate < DateTime.MaxValue.Date;
            }
            // The range here allows a difference of up to 30 days, one more than
            // support.expiry-notices: two dates exactly 30 days apart pass here but fail there.
            // The last representable day is rejected as an end date.
            if (Action == "control.read" || Action == "receipts.read")
            {
                DateTime startDate;
                DateTime endDate;
                if (!DateTime.TryParseExact(From, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out startDate) ||
                    !DateTime.TryParseExact(To, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out endDate) || endDate < startDate ||
                    (endDate - startDate).Days > 30 || endDate >= DateTime.MaxValue.Date)
                    return false;
                // Each filter is either empty or one of the listed values, compared
                // case-sensitively.
                if (!String.IsNullOrEmpty(Channel) && Channel != "wechat" &&
                    Channel != "alipay" && Channel != "other") return false;
                if (!String.IsNullOrEmpty(Status) && Status != "success" &&
                    Status != "failed" && Status != "pending" && Status != "deleted") return false;
                return String.IsNullOrEmpty(Cursor) || ValidCursor(Cursor);
            }
            return false;
        }
        /// <summary>
        /// The controlled set requires version 1, a valid actor identity, a non-empty RequestId,
        /// the expected volume (0 to 100) and mute state, a 64-hex-digit endpoint version, and at
        /// least one new value in range. VolumeUndoOf, when present, must be a non-empty N-format
        /// GUID. VolumeRequestId must be absent here, whereas the status form requires it.
        /// </summary>
        private bool ControlledVolumeSetValid()
        {
            Guid id;
            if (ControlledVersion != 1 || !ControlledIdentityValid() ||
                !Guid.TryParseExact(RequestId, "D", out id) || id == Guid.Empty ||
                ExpectedVolume == null || ExpectedVolume.Value < 0 ||
                ExpectedVolume.Value > 100 || ExpectedMuted == null ||
                !ValidDigest(ExpectedEndpointVersion) || (Volume == null && Muted == null) ||
                (Volume != null && (Volume.Value < 0 || Volume.Value > 100)))
                return false;
            Guid undo;
            return (VolumeUndoOf == null || (Guid.TryParseExact(VolumeUndoOf, "N", out undo) &&
                    undo != Guid.Empty)) && VolumeRequestId == null;
        }
        /// <summary>
        /// The status form needs its own RequestId and VolumeRequestId as two distinct, non-empty
        /// D-format GUIDs, so equal ids fail. It forbids every field used only by the set form, and
        /// it requires an actor.
        /// </summary>
        private bool ControlledVolumeStatusValid()
        {
            Guid statusId;
            Guid measurementId;
            return ControlledVersion == 1 && ControlledIdentityValid() &&
                Guid.TryParseExact(RequestId, "D", out statusId) && statusId != Guid.Empty &&
                Guid.TryParseExact(VolumeRequestId, "D", out measurementId) &&
                measurementId != Guid.Empty && statusId != measurementId && Volume == null &&
                Muted == null && String.IsNullOrEmpty(VolumeUndoOf) &&
                String.IsNullOrEmpty(ExpectedEndpointVersion) && ExpectedVolume == null &&
                ExpectedMuted == null && VolumeActor != null;
        }
        /// <summary>
        /// Shared by the set and status forms. The owner version must be a 64-hex-digit digest, and
        /// the actor must pass its own Valid check, have a name of at most 128 characters and carry
        /// exactly the fixed source string.
        /// </summary>
        private bool ControlledIdentityValid()
        {
            return ValidDigest(VolumeOwnerVersion) && VolumeActor != null &&
                VolumeActor.Valid() && VolumeActor.Name.Length <= 128 &&
                VolumeActor.Source == "客服音量";
        }
        /// <summary>
        /// Accepts exactly 64 hex digits in upper or lower case; null and any other length fail.
        /// </summary>
        private static bool ValidDigest(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char character in value)
                if (!Uri.IsHexDigit(character)) return false;
            return true;
        }
        /// <summary>
        /// Expects the form "ticks:count", for example "5:3". The ticks must fall within the
        /// DateTime range and the count must be positive, so "x:3", "1:0" or a value with a second
        /// colon fail. Split throws on null, so callers check for empty first, as ValidAction does.
        /// </summary>
        public static bool ValidCursor(string cursor)
        {
            string[] parts = cursor.Split(':');
            long ticks;
            int columns;
            return parts.Length == 2 && Int64.TryParse(parts[0], out ticks) &&
                ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks &&
                Int32.TryParse(parts[1], out columns) && columns > 0;
        }

        /// <summary>
        /// Uses the same 64-hex-digit rule as ValidDigest, applied to the account authorization and
        /// subject.
        /// </summary>
        private static bool ValidAuthorizationToken(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char character in value)
                if (!Uri.IsHexDigit(character)) return false;
            return true;
        }
        /// <summary>
        /// Checks the length (at most 16) and at most two decimals before parsing, and
        /// AllowDecimalPoint alone rejects signs, spaces and thousands separators. For example,
        /// "12.50" yields 12.50m, and "12.345" fails the decimals check (6 − 2 − 1 = 3). "0" parses
        /// but fails amount &gt; 0, so amount can hold a parsed value even when the result is
        /// false.
        /// </summary>
        public static bool ValidAmount(string text, out decimal amount)
        {
            amount = 0;
            if (String.IsNullOrEmpty(text) || text.Length > 16) return false;
            int separator = text.IndexOf('.');
            if (separator >= 0 && text.Length - separator - 1 > 2) return false;
            return Decimal.TryParse(
                text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out amount) && amount > 0 && amount <= 99999999.99m;
        }
        /// <summary>
        /// The trimmed length must be 1 to 50 and the raw length at most 100, so surrounding spaces
        /// count against the second limit. For example, 40 letters padded by 70 spaces passes the
        /// first test but fails the second (110 &gt; 100). Control characters such as tabs or
        /// newlines anywhere in the value fail.
        /// </summary>
        public static bool ValidName(string value)
        {
            if (String.IsNullOrWhiteSpace(value) || value.Trim().Length > 50) return false;
            foreach (char character in value) if (Char.IsControl(character)) return false;
            return value.Length <= 100;
        }
        /// <summary>
        /// Unlike ValidName, an empty or all-space remark passes; only null, more than 80
        /// characters or a control character fail.
        /// </summary>
        public static bool ValidRemark(string value)
        {
            if (value == null || value.Length > 80) return false;
            foreach (char character in value) if (Char.IsControl(character)) return false;
            return true;
        }
        /// <summary>
        /// Decides whether two commands describe the same operation, comparing the request id,
        /// device, action and payload fields with ordinal string equality. SettingActor is compared
        /// through its ShopWire.Json text, VolumeActor through SameActor and Video through
        /// VideoTransfer.Same. Topics are compared as comma-joined strings, so null and empty topic
        /// arrays match.
        /// </summary>
        public bool SameOperation(ShopCommand other)
        {
            return other != null && RequestId == other.RequestId &&
                DeviceId == other.DeviceId && Action == other.Action &&
                EnableLocationPermission == other.EnableLocationPermission &&
                Name == other.Name && ExpectedName == other.ExpectedName &&
                Volume == other.Volume && Muted == other.Muted &&
                From == other.From && To == other.To &&
                Channel == other.Channel && Status == other.Status &&
                Cursor == other.Cursor && IncludeReceiptHours == other.IncludeReceiptHours &&
                ReceiptId == other.ReceiptId && ExpectedRevision == other.ExpectedRevision &&
                Amount == other.Amount && SettingKey == other.SettingKey &&
                SettingValue == other.SettingValue && ExpectedValue == other.ExpectedValue &&
                MediaKey == other.MediaKey && SettingChangeId == other.SettingChangeId &&
                ShopWire.Json(SettingActor) == ShopWire.Json(other.SettingActor) &&
                SettingPhoneConfirmed == other.SettingPhoneConfirmed &&
                ControlledVersion == other.ControlledVersion &&
                ExpectedVolume == other.ExpectedVolume &&
                ExpectedMuted == other.ExpectedMuted &&
                ExpectedEndpointVersion == other.ExpectedEndpointVersion &&
                VolumeOwnerVersion == other.VolumeOwnerVersion &&
                SameActor(VolumeActor, other.VolumeActor) &&
                VolumeRequestId == other.VolumeRequestId &&
                VolumeUndoOf == other.VolumeUndoOf &&
                DesktopFrameId == other.DesktopFrameId && DesktopX == other.DesktopX &&
                DesktopY == other.DesktopY && DesktopStreamId == other.DesktopStreamId &&
                DesktopDragId == other.DesktopDragId &&
                DesktopDragPhase == other.DesktopDragPhase &&
                DesktopDelta == other.DesktopDelta &&
                DesktopBaseFrameId == other.DesktopBaseFrameId &&
                (Video == null ? other.Video == null : Video.Same(other.Video)) &&
                ReplaceToken == other.ReplaceToken &&
                AccountAuthorization == other.AccountAuthorization &&
                AccountSubject == other.AccountSubject &&
                String.Join(",", Topics ?? new string[0]) ==
                String.Join(",", other.Topics ?? new string[0]);
        }
        /// <summary>
        /// Two null actors are equal, and a null actor never equals a non-null one. Otherwise the
        /// Id, Name and Source must all match.
        /// </summary>
        private static bool SameActor(SettingActor left, SettingActor right)
        {
            return left == null ? right == null :
                right != null && left.Id == right.Id && left.Name == right.Name &&
                left.Source == right.Source;
        }
    }
    /// <summary>
    /// Response to one command. Each action fills only the members it needs, and the rest stay at
    /// their defaults.
    /// </summary>
    public sealed class ShopResult
    {
        public DeviceLocationReport Location { get; set; }
        public DeviceLocationEnvelope LocationEnvelope { get; set; }
        public bool Saved { get; set; }
        public bool SyncPending { get; set; }
        public bool SyncFailed { get; set; }
        public VideoUploadState Video { get; set; }
        public string RequestId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string ShopNameValue { get; set; }
        public int Capability { get; set; }
        public VolumeState Volume { get; set; }
        public VolumeChange VolumeChange { get; set; }
        public bool? ScreenOff { get; set; }
        public ReceiptHoursState ReceiptHours { get; set; }
        public ReceiptPage Page { get; set; }
        public string Playback { get; set; }
        public string[] ExpiryNotices { get; set; }
        public ReceiptItem Receipt { get; set; }
        public bool ReadOnly { get; set; }
        public ChangeTicket Watch { get; set; }
        public List<ScreenSetting> Settings { get; set; }
        public string FieldScope { get; set; }
        public int SettingsCatalogVersion { get; set; }
        public int SettingsCatalogTotal { get; set; }
        public string SettingsCatalogNext { get; set; }
        public List<SettingChange> SettingsHistory { get; set; }
        public string SettingsHistoryError { get; set; }
        public ReceiptContext Context { get; set; }
        public string Image { get; set; }
        public string[] Features { get; set; }
        public CameraPreview Camera { get; set; }
        public DesktopPreview Desktop { get; set; }
        public DesktopStreamLayout DesktopStreamLayout { get; set; }
        public DesktopStreamWatch DesktopStreamWatch { get; set; }
        /// <summary>
        /// A null command yields a null RequestId. All members other than the code and name stay at
        /// their defaults.
        /// </summary>
        public static ShopResult For(ShopCommand command, string code, string name = null)
        {
            return new ShopResult { RequestId = command == null ? null : command.RequestId, Code = code, Name = name };
        }
    }
    public sealed class DesktopStreamPublish
    {
        public string Address { get; set; }
        public string Secret { get; set; }
        /// <summary>
        /// Requires an N-format session, a 64-hex-digit Secret and an absolute rtsps address
        /// shorter than 512 characters, with no user info, query or fragment. Its path must be
        /// exactly "/desktop-" followed by the session text as given, so an extra path segment or a
        /// trailing slash fails.
        /// </summary>
        public bool Valid(string session)
        {
            Guid id;
            if (!Guid.TryParseExact(session, "N", out id) || Secret == null ||
                Secret.Length != 64 || !Secret.All(Uri.IsHexDigit) || Address == null ||
                Address.Length >= 512 || !Uri.TryCreate(Address, UriKind.Absolute, out Uri uri) ||
                uri.Scheme != "rtsps" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 ||
                uri.Fragment.Length != 0) return false;
            return uri.AbsolutePath == "/desktop-" + session;
        }
    }
    public sealed class DesktopStreamWatch
    {
        public string SessionId { get; set; }
        public string Address { get; set; }
        public string Token { get; set; }
    }
    public sealed class DesktopStreamLayout
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int VideoWidth { get; set; }
        public int VideoHeight { get; set; }
        public int ContentLeft { get; set; }
        public int ContentTop { get; set; }
        public int ContentWidth { get; set; }
        public int ContentHeight { get; set; }
        /// <summary>
        /// The screen rectangle must have a positive size, hold at most 32,000,000 pixels and lie
        /// within ±0x10000. The video must be exactly 1280x720, and the content rectangle must fit
        /// inside it. Sums are taken as long so large ints cannot wrap. For example, content
        /// 0,0,1280,720 passes, while a left of 1 with a width of 1280 fails because 1281 &gt;
        /// 1280.
        /// </summary>
        public bool Valid()
        {
            return Width > 0 && Height > 0 && (long)Width * Height <= 32000000L &&
                Left >= -0x10000 && Top >= -0x10000 &&
                (long)Left + Width <= 0x10000L && (long)Top + Height <= 0x10000L &&
                VideoWidth == 1280 && VideoHeight == 720 &&
                ContentLeft >= 0 && ContentTop >= 0 && ContentWidth > 0 &&
                ContentHeight > 0 && (long)ContentLeft + ContentWidth <= VideoWidth &&
                (long)ContentTop + ContentHeight <= VideoHeight;
        }
    }
    public sealed class ReceiptHoursState
    {
        public string Status { get; set; }
        public int? StartMinute { get; set; }
        public int? EndMinute { get; set; }
    }
    public sealed class DesktopPreview
    {
        public string FrameId { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool CursorVisible { get; set; }
        public int CursorX { get; set; }
        public int CursorY { get; set; }
        public long CapturedAt { get; set; }
        public int DeltaVersion { get; set; }
        public string BaseFrameId { get; set; }
        public int CanvasWidth { get; set; }
        public int CanvasHeight { get; set; }
        public int RegionX { get; set; }
        public int RegionY { get; set; }
        public int RegionWidth { get; set; }
        public int RegionHeight { get; set; }
        /// <summary>
        /// Checks a desktop preview's fields against its image. A visible cursor must lie inside
        /// the screen rectangle, with the right and bottom edges exclusive. DeltaVersion 0 must
        /// leave every delta field at its default. Version 1 checks the ids, a canvas of at most
        /// 1600x1600, the screen bounds and that the region fits within the canvas.
        /// </summary>
        public bool ValidDelta(string image)
        {
            if (CursorVisible && (CursorX < Left || CursorY < Top ||
                CursorX >= (long)Left + Width || CursorY >= (long)Top + Height)) return false;
            if (DeltaVersion == 0)
                return BaseFrameId == null && CanvasWidth == 0 && CanvasHeight == 0 &&
                    RegionX == 0 && RegionY == 0 && RegionWidth == 0 && RegionHeight == 0;
            Guid id;
            if (DeltaVersion != 1 || !Guid.TryParseExact(FrameId, "N", out id) ||
                (BaseFrameId != null && !Guid.TryParseExact(BaseFrameId, "N", out id)) ||
                CanvasWidth < 1 || CanvasHeight < 1 || CanvasWidth > 1600 || CanvasHeight > 1600 ||
                Width < 1 || Height < 1 || Width > 32768 || Height > 32768 ||
                (long)Width * Height > 32000000L ||
                Left < -0x10000 || Top < -0x10000 || (long)Left + Width > 0x10000L ||
                (long)Top + Height > 0x10000L || RegionX < 0 || RegionY < 0 ||
                RegionWidth < 0 || RegionHeight < 0 ||
                (long)RegionX + RegionWidth > CanvasWidth ||
                (long)RegionY + RegionHeight > CanvasHeight) return false;
            // An empty region is allowed only with a base frame id, the region at 0,0 and no
            // image.
            if (RegionWidth == 0 || RegionHeight == 0)
                return BaseFrameId != null && RegionWidth == 0 && RegionHeight == 0 &&
                    RegionX == 0 && RegionY == 0 && image == null;
            // Otherwise the image must be present, at most 262144 characters long and begin with
            // the fixed prefix; without a base it must cover the whole canvas. For a canvas of
            // 800x600, the region 0,0,800,600 passes with no base, while the region 10,10,100,100
            // passes only with a base.
            return image != null && image.Length <= 262144 &&
                image.StartsWith("/9j/", StringComparison.Ordinal) && (BaseFrameId != null ||
                    (RegionX == 0 && RegionY == 0 && RegionWidth == CanvasWidth &&
                     RegionHeight == CanvasHeight));
        }
    }
    public sealed class CameraPreview
    {
        public List<CameraInfo> Devices { get; set; }
        public string SelectedKey { get; set; }
        public long CapturedAt { get; set; }
    }
    public sealed class CameraInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }
    public sealed class ReceiptContext
    {
        public int ReceiptId { get; set; }
        public CustomerInfo Customer { get; set; }
        public string Avatar { get; set; }
        public List<ReceiptPhoto> Photos { get; set; }
        public bool CustomerUnavailable { get; set; }
        public bool PhotosUnavailable { get; set; }
    }
    public sealed class CustomerInfo
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public int Visits { get; set; }
        public string Total { get; set; }
        public string Debt { get; set; }
        public string Remark { get; set; }
        public bool CanEditRemark { get; set; }
    }
    public sealed class ReceiptPhoto
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
