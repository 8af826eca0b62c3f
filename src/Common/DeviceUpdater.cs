/*
 * Reconciles the serial ports currently reported by the system with the devices held in deviceList
 * and drives a GUI through events keyed by COM port name. CheckUsbEvent first disables the
 * controls of known devices that are still connected, then walks every listed port: it queries the
 * device's config and then its package ID, and picks which controls, status message and picture to
 * show from those two results. Ports never seen before get a new Device that is appended to
 * deviceList, and entries whose port has vanished are hidden and dropped. processingUsbEvent is
 * true for the whole pass; if pendingUsbEvent is set when the pass ends, another full pass
 * follows.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Utils;
using System.IO.Compression;

namespace Common
{
    public partial class DeviceUpdater
    {
        private Logger logger;
        List<Device> deviceList;
        DeviceConnection deviceConnection;
        APIConnection apiConnection;
        bool updating;
        bool processingUsbEvent;
        bool pendingUsbEvent;

        public bool developmentMode;
        public bool professionalMode;

        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscriber attached does
        /// nothing instead of throwing a NullReferenceException.
        /// </summary>
        public event Action UpdateUSB = delegate { };
        public event Action<string> AddDevice = delegate { };
        public event Action<string> RemoveDevice = delegate { };
        public event Action<string> SetProgressBarContinious = delegate { };
        public event Action<string> SetProgressBarSpinning = delegate { };
        public event Action<string, int> SetProgressBarValue = delegate { };
        public event Action<string, int> SetProgressBarMaxValue = delegate { };
        public event Action<string, StatusBarMessageEnum, StatusBarMessageArgs> SetStatusBarMessage = delegate { };
        public event Action<string> SetPictureDisconnected = delegate { };
        public event Action<string> SetPictureConnected = delegate { };
        public event Action<string, bool> SetUpdateControlsVisible = delegate { };
        public event Action<string, bool> SetUpdateControlsEnabled = delegate { };
        public event Action<string, bool> SetConfigControlsVisible = delegate { };
        public event Action<string, bool> SetConfigControlsEnabled = delegate { };
        public event Action<string, string> SetDeviceVersion = delegate { };
        public event Action<string, string> SetAvailableVersion = delegate { };
        public event Action<string, ConfigUIState> UpdateConfigUI = delegate { };
        public event Action<string> MessageBoxNewerSoftwareAvailable = delegate { };
        public event Action MessageBoxMultipleDevices = delegate { };
        public event Action<string, string, string> MessageBoxDeviceFoundNewUpdate = delegate { };
        public event Action<string> MessageBoxWrongDeviceVariant = delegate { };

        public DeviceUpdater()
        {
            this.logger = new Logger("DeviceUpdater.txt", true);
            deviceList = new List<Device> { };
            deviceConnection = new DeviceConnection();
            updating = false;
            processingUsbEvent = false;
            pendingUsbEvent = false;
            apiConnection = new APIConnection();
        }

        // Prüft die verfügbaren Geräte und sagt der Gui bescheid welche sichtbar sind und welche nicht
        // Ruft wenn nötig Updates von Geräten nach und listet diese auch auf

        private async void CheckUsbEvent()
        {
            // Called without await, so the caller continues as soon as the first await yields; it
            // cannot observe exceptions thrown after that point.
            this.logger.WriteLine("DeviceUpdater: CheckUsbEvent()", LogType.DEBUG);
            Result UpdateResult;
            ulong ResultDeviceId;

            // Stays true across every await below, so it covers the whole pass, including the time
            // spent waiting on device queries, until it is reset near the end.
            processingUsbEvent = true;

            // Example: ports COM3 and COM4 are listed while deviceList holds COM3 and COM5. COM3
            // takes the known-device branch, COM4 becomes a new Device, and COM5 is hidden and
            // removed after the loop.
            var ConnectedDeviceList = SerialPort.GetPortNames().ToList<string>(); // Get Connected USB

            // disable config and update for all devices that are currently connected
            foreach (Device device in deviceList)
            {
                // Only devices whose port is still present are disabled here; vanished ones are
                // handled by the removal step further down.
                if (ConnectedDeviceList.Contains(device.ComPort))
                {
                    SetUpdateControlsEnabled(device.ComPort, false);
                    SetConfigControlsEnabled(device.ComPort, false);
                }
            }


            // Get Connected Devices from deviceList and send update message to update UI
            var ConnectedDevicesFromDeviceList = deviceList.Where(d => ConnectedDeviceList.Contains(d.ComPort)).Select(d => d.ComPort).ToArray();
            // The loop body breaks after its first run, so UpdateUSB is raised exactly once when
            // at least one known device is still connected, and not at all otherwise.
            foreach (string ConnectedDevice in ConnectedDevicesFromDeviceList)
            {
                UpdateUSB();
                break; // only call update event once
            }

            foreach (string ComPort in ConnectedDeviceList) // Call for all connected devices
            {
                this.logger.WriteLine("DeviceUpdater: queyring new serial ports: " + ComPort);

                // Hide both and show progress bar
                SetUpdateControlsVisible(ComPort, false);
                // Both control groups stay hidden until a query result below decides which of them
                // to show again.
                SetConfigControlsVisible(ComPort, false);
                SetProgressBarSpinning(ComPort);

                // Könnte sein das gerät schon in deviceList ist! Auch in der deviceList sein!

                // Check ob Gerät noch in Liste ist

                if (deviceList.Exists(d => d.ComPort == ComPort))
                {
                    // ist schon in der deviceList drin aber noch nicht in der GUI!
                    this.logger.WriteLine("DeviceUpdater: -> ComPort (Already in deviceList): " + ComPort);
                    // Exists has just confirmed a match, so First cannot fail here.
                    Device savedDevice = deviceList.First(d => d.ComPort == ComPort);

                    SetProgressBarSpinning(savedDevice.ComPort);
                    UpdateConfigUI(ComPort, ConfigUIState.CONFIG_DEFAULT);
                    SetStatusBarMessage(savedDevice.ComPort, StatusBarMessageEnum.StatusConnectedNoConfig, new StatusBarMessageArgs { ComPort = savedDevice.ComPort });


                    // The config query comes before the package ID query. Its result is stored on
                    // the device and also passed to advanceDevice.
                    UpdateConfigResult<DeviceConfig> Result = await deviceConnection.GetDeviceConfig(ComPort);


                    if (Result.success)
                    {
                        this.logger.WriteLine("DeviceUpdater: -> GetDeviceConfig Success!", LogType.DEBUG);
                        this.logger.WriteLine("DeviceUpdater: -> " + Result.data.ToString(), LogType.DEBUG);
                        savedDevice.config = Result.data;

                        SetStatusBarMessage(savedDevice.ComPort, StatusBarMessageEnum.StatusQueryVersion, new StatusBarMessageArgs { ComPort = savedDevice.ComPort });
                        UpdateResult = await deviceConnection.QueryPackageID(ComPort);


                        // With config and package ID both known, advanceDevice decides between
                        // handing the device to showDevice and showing the no-updates state with
                        // its stored config.
                        if (UpdateResult.success)
                        {
                            // Check if we can finally show it in the GUI now!
                            if (advanceDevice(Result.data, UpdateResult.data))
                            {
                                this.logger.WriteLine("DeviceUpdater: -> ComPort (Advancing): " + ComPort);
                                showDevice(savedDevice);
                            }
                            else
                            {
                                this.logger.WriteLine("DeviceUpdater: -> ComPort (NOT Advancing): " + ComPort);
                                SetStatusBarMessage(savedDevice.ComPort, StatusBarMessageEnum.StatusNoUpdates, new StatusBarMessageArgs { ComPort = savedDevice.ComPort });

                                // show bothup and con fig

                                SetUpdateControlsVisible(ComPort, true);
                                SetConfigControlsVisible(ComPort, true);

                                // show config 
                                UpdateConfigUI(ComPort, savedDevice.ConfigState);

                                // make picture green
                                SetPictureConnected(ComPort);
                            }
                        }
                        else
                        {
                            // Only the update controls are made visible again here, so the config
                            // controls remain hidden from the start of this port's handling.
                            SetStatusBarMessage(savedDevice.ComPort, StatusBarMessageEnum.StatusQueryVersionFailed, new StatusBarMessageArgs { ComPort = savedDevice.ComPort });

                            // Show Update Button Enabled!
                            savedDevice.UpdateState = UpdateStatus.UPDATE_ENABLED;
                            SetUpdateControlsVisible(ComPort, true);
                        }
                    }
                    else
                    {
                        this.logger.WriteLine("DeviceUpdater: -> GetDeviceConfig Failed", LogType.DEBUG);

                        // UpdateVersion is set to an empty string here, while the other messages
                        // leave it at the struct default of null.
                        SetStatusBarMessage(savedDevice.ComPort, StatusBarMessageEnum.StatusQueryConfigFailed, new StatusBarMessageArgs { ComPort = savedDevice.ComPort, UpdateVersion = "" });

                        // Show both on default
                        savedDevice.UpdateState = UpdateStatus.UPDATE_ENABLED;
                        // With no config read, the config UI falls back to CONFIG_DEFAULT. The
                        // picture is set to disconnected, and the progress bar is reset to
                        // continuous mode at 0.
                        savedDevice.ConfigState = ConfigUIState.CONFIG_DEFAULT;
                        SetUpdateControlsVisible(ComPort, true);
                        SetConfigControlsVisible(ComPort, true);
                        UpdateConfigUI(ComPort, savedDevice.ConfigState);
                        SetPictureDisconnected(ComPort);
                        SetProgressBarContinious(ComPort);
                        SetProgressBarValue(ComPort, 0);
                    }
                }
                else // New Device connected!
                {
                    // Get Config etc... and add devices to gui
                    Device device = new Device(ComPort);

                    // A new device begins with the default config UI and a connected-no-config
                    // status until its own queries answer.
                    UpdateConfigUI(ComPort, ConfigUIState.CONFIG_DEFAULT);
                    SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusConnectedNoConfig, new StatusBarMessageArgs { ComPort = device.ComPort });


                    UpdateConfigResult<DeviceConfig> ConfigQueryResult = await deviceConnection.GetDeviceConfig(ComPort);
                    if (ConfigQueryResult.success)
                    {
                        this.logger.WriteLine("DeviceUpdater: New Device connected! GetDeviceConfig Success");
                        this.logger.WriteLine("DeviceUpdater: Config Result=" + ConfigQueryResult.data.ToString());
                        device.config = ConfigQueryResult.data;

                        SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusQueryVersion, new StatusBarMessageArgs { ComPort = ComPort });

                        UpdateResult = await deviceConnection.QueryPackageID(ComPort);

                        // Same decision as in the known-device branch, but applied to the freshly
                        // created Device.
                        if (UpdateResult.success)
                        {
                            // Check if we can finally show it in the GUI now!
                            if (advanceDevice(ConfigQueryResult.data, UpdateResult.data))
                            {
                                showDevice(device);
                            }
                            else
                            {
                                this.logger.WriteLine("DeviceUpdater: -> ComPort (NOT Advancing): " + ComPort);
                                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusNoUpdates, new StatusBarMessageArgs { ComPort = device.ComPort });

                                // show bothup and config
                                SetUpdateControlsVisible(ComPort, true);
                                SetConfigControlsVisible(ComPort, true);

                                // show config 
                                UpdateConfigUI(ComPort, device.ConfigState);

                                // make picture green
                                SetPictureConnected(ComPort);
                            }
                        }
                        else
                        {
                            this.logger.WriteLine("DeviceUpdater: New Device connected! QueryPackageID Failed");
                            SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusQueryVersionFailed, new StatusBarMessageArgs { ComPort = device.ComPort });

                            // Show Update Button Enabled!
                            device.UpdateState = UpdateStatus.UPDATE_ENABLED;
                            SetUpdateControlsVisible(ComPort, true);
                        }
                    }
                    else
                    {

                        this.logger.WriteLine("DeviceUpdater: New Device connected! GetDeviceConfig Faild");

                        SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusQueryConfigFailed, new StatusBarMessageArgs { ComPort = device.ComPort, UpdateVersion = "" });

                        // Show both on default
                        device.UpdateState = UpdateStatus.UPDATE_ENABLED;
                        device.ConfigState = ConfigUIState.CONFIG_DEFAULT;
                        SetUpdateControlsVisible(ComPort, true);
                        SetConfigControlsVisible(ComPort, true);
                        UpdateConfigUI(ComPort, device.ConfigState);
                        SetPictureDisconnected(ComPort);
                        SetProgressBarContinious(ComPort);
                        SetProgressBarValue(ComPort, 0);
                    }

                    // The device is added whatever the query results were, so the next pass treats
                    // this port as known and queries it again through the other branch.
                    deviceList.Add(device);
                }
            }

            //// Get Removed ports

            //Getting each item that exists in deviceList but not in portList.

            var RemovedDeviceComPorts = deviceList.Where(d => !ConnectedDeviceList.Contains(d.ComPort)).Select(d => d.ComPort).ToArray();

            foreach (string RemovedDeviceComPort in RemovedDeviceComPorts)
            {
                this.logger.WriteLine("DeviceUpdater: -> Removing ComPort: " + RemovedDeviceComPort);

                // Called once for each vanished port before its device is hidden.
                CheckUsbSearchCancellationToken(RemovedDeviceComPort);

                // Single throws unless exactly one entry has this port; in this method a device is
                // only added when no entry already has that port.
                hideDevice(deviceList.Single(d => d.ComPort == RemovedDeviceComPort));
            }

            // Remove all elements in deviceList that are not present anymore
            deviceList.RemoveAll(d => !ConnectedDeviceList.Contains(d.ComPort));

            // enable config and update for all devices that are currently connected
            foreach (Device device in deviceList)
            {
                if (ConnectedDeviceList.Contains(device.ComPort))
                {
                    SetUpdateControlsEnabled(device.ComPort, true);
                    SetConfigControlsEnabled(device.ComPort, true);
                }
            }

            // Cleared only after the list has been updated and the controls re-enabled.
            processingUsbEvent = false;

            if (pendingUsbEvent)
            {
                pendingUsbEvent = false;
                // A request that arrived during the pass is served by a complete new pass over the
                // current port list. This call is not awaited either, and the flag is cleared
                // first so that pass does not loop on it.
                CheckUsbEvent();
            }
        }

        /// <summary>
        /// Carries the data for a status bar message. Fields that a caller leaves unset stay null.
        /// </summary>
        public struct StatusBarMessageArgs
        {
            public string ComPort;
            public string UpdateVersion;
        }

        /// <summary>
        /// Status messages that the GUI shows through SetStatusBarMessage. The values are set
        /// explicitly, and NULL is 0, the enum's default.
        /// </summary>
        public enum StatusBarMessageEnum
        {
            NULL = 0,
            StatusPinging = 1,
            StatusPingFailed = 2,
            StatusQueryVersion = 3,
            StatusQueryVersionFailed = 4,
            StatusConnectedNoConfig = 5,
            StatusQueryConfig = 6,
            StatusQueryConfigFailed = 7,
            StatusConnected = 8,
            StatusSearchUpdates = 9,
            StatusNoUpdates = 10,
            StatusDownloadUpdate = 11,
            StatusDownloadUpdateFailed = 12,
            StatusDownloadUpdateComplete = 13,
            StatusInstallUpdateFailed = 14,
            StatusExtractUpdate = 15,
            StatusExtractUpdateFailed = 16,
            StatusInstallUpdate = 17,
            StatusInstallUpdateComplete = 18,
            StatusUploadConfigFailed = 19,
            StatusUploadConfig = 20,
            StatusUploadConfigComplete = 21,
        }

        /// <summary>
        /// Groups a main directory, a bin directory and a package ID into one value.
        /// </summary>
        private struct UpdateInfo
        {
            public string mainDir;
            public string binDir;
            public ulong pkgid;
        }
    }
}
