/*
 * Holds six ints for position, size and minimum size, with sequential layout so the fields keep
 * their declared order in memory.
 */
using System.Runtime.InteropServices;

namespace 浏览器组件 {
  [StructLayout(LayoutKind.Sequential)]
  internal struct 客服外边界 {
    internal int X;
    internal int Y;
    internal int 宽;
    internal int 高;
    internal int 最小宽;
    internal int 最小高;
  }

}
