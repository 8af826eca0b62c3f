namespace C4Updater
{
    /// <summary>
    /// A device on a USB serial port, named by its port. Its firmware version stays
    /// Updater.INVALID_VERSION until the device tool reports it.
    /// </summary>
    class C4Device
    {
        public string name;
        public ulong version = Updater.INVALID_VERSION;
        public bool beingUpdated = false;
        public AppKit.NSMenuItem menu;

        public C4Device(string name)
        {
            this.name = name;
        }
    }
}
