/*
 * Registered AppKit view for one device's configuration page, with an empty initialization hook.
 */
using System.Resources;
using System.Timers;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
namespace C4Updater
{
    [Register("DeviceConfigPage")]
    public partial class DeviceConfigPage : NSView
    {
        private void Initialize()
        {

        }
    }
}
