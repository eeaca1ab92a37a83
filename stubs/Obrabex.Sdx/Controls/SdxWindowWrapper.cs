// Stand-in for the maker's Obrabex.Sdx.Controls.SdxWindowWrapper: an IWin32Window over a raw window handle.
using System;
using System.Windows.Forms;

namespace Obrabex.Sdx.Controls
{
    public class SdxWindowWrapper : IWin32Window
    {
        private readonly IntPtr _handle;

        public SdxWindowWrapper(IntPtr handle)
        {
            _handle = handle;
        }

        public IntPtr Handle
        {
            get { return _handle; }
        }
    }
}
