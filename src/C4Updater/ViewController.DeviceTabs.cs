/*
 * Drives the two device tabs of the main window, each holding a DeviceConfigPage bound to one COM
 * port. ViewDidLoad moves both pages into tabs, registers their ports, starts a polling timer and
 * hooks DeviceUpdater events. DeviceUpdater callbacks arrive off the main thread and are queued
 * onto it, where addDevice and removeDevice flip a page between attached and detached. Before
 * attaching, addDevice tries to match the device's media serial against XML package descriptions
 * and hands any match to DeviceUpdater. The devAdded map, shared by addDevice and removeDevice,
 * keeps one attach per connection. print and consoleWrite append to the log view and clear it when
 * it would grow too large.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Timers;

using Foundation;
using AppKit;
using CoreGraphics;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Common;

namespace C4Updater
{
    [Register("ViewController")]
    public partial class ViewController : NSViewController
    {
        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }

        /// <summary>
        /// Each DeviceUpdater event gets a handler that only queues the real work with
        /// BeginInvokeOnMainThread, so the views are touched on the main thread. ViewDidLoad wraps
        /// this method as opDelegate instead of calling it. Each call adds a full new set of
        /// handlers, so every event would then be handled once per call.
        /// </summary>
        private void subscribeToDeviceUpdater()
        {
            DeviceUpdater.DeviceAdded += (object sender, DeviceUpdater.DeviceAddedEventArgs e) =>

            {
                BeginInvokeOnMainThread(() =>
                {
                    addDevice(e.ComPort);
                });
            };

            DeviceUpdater.DeviceRemoved += (object sender, DeviceUpdater.DeviceRemovedEventArgs e) =>
            {
                BeginInvokeOnMainThread(() =>
                {
                    removeDevice(e.ComPort);
                });
            };

            DeviceUpdater.ActionProgress += (object sender, DeviceUpdater.ActionProgressEventArgs e) =>
            {
                BeginInvokeOnMainThread(() =>
                {
                    setActionProgress(e.ComPort, e.Progress);
                });
            };

            DeviceUpdater.UIProgress += (object sender, DeviceUpdater.UIProgressEventArgs e) =>
            {
                BeginInvokeOnMainThread(() =>
                {
                    setUIProgress(e.ComPort, e.Progress, e.MaxProgress);
                });
            };

            DeviceUpdater.StatusBarMessage += (object sender, DeviceUpdater.StatusBarMessageEventArgs e) =>
            {

                BeginInvokeOnMainThread(() =>
                {
                    setStatusBarMessage(e.ComPort, e.Message, e.Args);
                });
            };

            DeviceUpdater.ActionStartedAdded += (object sender, DeviceUpdater.ActionStartedEventArgs e) =>
            {
                BeginInvokeOnMainThread(() =>
                {
                    actionStarted(e.ComPort);
                });
            };

            DeviceUpdater.ActionFinishedAdded += (object sender, DeviceUpdater.ActionFinishedEventArgs e) =>
            {
                BeginInvokeOnMainThread(() =>
                {
                    actionFinished(e.ComPort);
                });
            };
        }

        // the console keeps its text until it would grow past this many characters
        const int consoleMaxLength = 1000000;

        /// <summary>
        /// Appends text with no leading newline and scrolls to the end. If the stored text plus the
        /// new text would pass consoleMaxLength, everything is deleted first. Example: 999,990
        /// stored plus 20 new gives 1,000,010, so the view is cleared and holds only the 20 new
        /// characters. There is no thread marshalling here, unlike print, so callers must already
        /// be on the main thread.
        /// </summary>
        private void consoleWrite(string text)
        {
            textView.Update();

            if ((textView != null) && (textView.TextStorage != null) && (textView.TextStorage.Length + text.Length > consoleMaxLength))
            {
                textView.TextStorage.DeleteRange(new NSRange(0, textView.TextStorage.Length));
                textView.Value = "";
            }
            textView.TextStorage.Append(new NSAttributedString(text));

            textView.ScrollRangeToVisible(new NSRange(textView.TextStorage.Length, 0));
        }

        /// <summary>
        /// Order matters: the pages must be in tabs before their ports are registered, and ports
        /// must be in ComPorts before device events are subscribed, because addDevice ignores
        /// unknown ports. An exception at any step is only printed, and the remaining setup steps
        /// are skipped.
        /// </summary>
        public override void ViewDidLoad()
        {
            try
            {
                base.ViewDidLoad();
                opDelegate = new DeviceUpdater.OperationDelegateI(subscribeToDeviceUpdater);

                DocumentController documentController = DocumentController.SharedDocumentController as DocumentController;
                documentController.setMainPage(this);

                // Both pages start as subviews 0 and 1 of the placeholder tab's box. Fewer than
                // two subviews throws, which ends setup through the catch below.
                DeviceConfigPage device1 = ((NSBox)noConnectionPage.View).ContentView.Subviews[0] as DeviceConfigPage;
                DeviceConfigPage device2 = ((NSBox)noConnectionPage.View).ContentView.Subviews[1] as DeviceConfigPage;
                addItemInTabView(MyStrings.DeviceTabItem1, device1);
                addItemInTabView(MyStrings.DeviceTabItem2, device2);

                // Later code finds a tab's page as subview 0 of that tab's box. Every page that
                // has no device yet gets its UI set up without selecting it.
                List<DeviceConfigPage> unselectedConfigPages
                    = deviceTabsControl.Items.Select(p =>
                    {
                        return (p.View as NSBox).ContentView.Subviews[0] as DeviceConfigPage;
                    }).Where(p => p.IsDeviceAttached == false).ToList();

                foreach (DeviceConfigPage configPage in unselectedConfigPages)
                {
                    //We do not require to select a device as we do not have to perform any tasks
                    updateUIforSelectedDevice(configPage.ComPort);
                }

                // fsWatchList is the set the timer polls. ComPorts is the set addDevice and
                // removeDevice accept.
                DeviceUpdater.AddPort(ref this.fsWatchList, device1.ComPort);
                DeviceUpdater.AddPort(ref this.fsWatchList, device2.ComPort);
                DeviceUpdater.AddPort(ref this.ComPorts, device1.ComPort);
                DeviceUpdater.AddPort(ref this.ComPorts, device2.ComPort);

                // Both ports start as not added. addDevice sets a port to true on its first attach
                // and ignores further add events until removeDevice sets it back to false.
                devAdded = new Dictionary<string, bool>();
                devAdded[device1.ComPort] = false;
                devAdded[device2.ComPort] = false;

                // A System.Timers.Timer with no synchronizing object raises Elapsed on a
                // thread-pool thread, so fsWatchTimerEvent runs off the main thread about once a
                // second.
                fsWatchTimer = new System.Timers.Timer(990);
                fsWatchTimer.Elapsed += (sender, e) => fsWatchTimerEvent(sender);
                fsWatchTimer.Enabled = true;

                DeviceUpdater.SubScribeForEvents(device1.ComPort);
                DeviceUpdater.SubScribeForEvents(device2.ComPort);

                DeviceUpdater.SubScribeForRecoveryRequiredEvent();
                // This handler only acts for ports in DeviceUpdater.ComPorts. Unlike the handlers
                // in subscribeToDeviceUpdater, it calls onRecoveryRequired on whatever thread
                // raises the event.
                DeviceUpdater.RecoveryRequired += (sender, e) =>
                {
                    if (DeviceUpdater.ComPorts.Contains(e.ComPort))
                        onRecoveryRequired(e.ComPort);

                };

                // Tab headers and border are hidden, so switching between the device pages happens
                // only from code.
                deviceTabsControl.TabViewType = NSTabViewType.NSNoTabsNoBorder;

                mDPI = NSScreen.MainScreen.BackingScaleFactor;
                mRawImageHeight = noConnectionPage.Image.Size.Height;
                mRawImageWidth = noConnectionPage.Image.Size.Width;

                // Global resume is on when either page has resume checked. The non-short-circuit |
                // reads both pages.
                globalResume = device1.IsResumeChecked | device2.IsResumeChecked;
                setGlobalResume();
            }
            catch (Exception ex)
            {
                print(ex.Message);
            }


        }

        public override void ViewDidAppear()
        {
            try
            {
                checkPrefs();

                base.ViewDidAppear();

                // Both MacOSX and Unix are accepted, because the .NET runtime can report macOS as
                // Unix.
                if ((System.Environment.OSVersion.Platform != PlatformID.MacOSX) && (System.Environment.OSVersion.Platform != PlatformID.Unix))
                {
                    print(MyStrings.UnsupportedPlatformWarn);
                }

                if (DeviceUpdater.IsDebianInstalled == false)
                {
                    displayDebianFailureMessage();
                }

                string[] args = Environment.GetCommandLineArgs();
                DocumentController documentController = DocumentController.SharedDocumentController as DocumentController;
                // args[0] is the program path, so more than one element means a document was
                // passed on the command line. That document is opened with the same argument
                // array.
                if (args.Count() > 1)
                {
                    documentController.StandardArgs = args;
                    documentController.OpenDocument(this as NSObject);
                }
                // The four warnings are joined into one message box, shown only when the simulator
                // is available.
                if (DeviceUpdater.SimulatorAvailable)
                {
                    string preReleaseMsg1 = "â " + MyStrings.FireSimulatorWarn;
                    string preReleaseMsg2 = MyStrings.InternalModelWarn;
                    string preReleaseMsg3 = MyStrings.LCDUpdateWarn;
                    string preReleaseMsg4 = MyStrings.SkipTestPointsWarn;

                    DialogResult res = MessageBox.Show(preReleaseMsg1 + preReleaseMsg2 + preReleaseMsg3 + preReleaseMsg4, MyStrings.SimulatorWarnMsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The overlay message is shown and the status bar text is set only when both
                // conditions hold.
                if ((FileService.Instance.getFile("NoSystemOverLayMessage.txt").Length == 0) && (DeviceUpdater.EqualOrHigher(DeviceUpdater.latestWindowsRev, DeviceUpdater.montereyRev) == false))
                {
                    DeviceUpdater.showMontereyMessage();
                    DeviceUpdater.globalStatusBarText = MyStrings.NoSystemMessageOverlay;
                }

                // This goes through the same action as the menu item, which starts the tool
                // upgrade on a pool task so the window appears without waiting for it.
                this.searchForUpdates(this as NSObject);
            }
            catch (Exception ex)
            {
                print(ex.Message);
            }
        }

        /// <summary>
        /// Adds Device to the specified comport.
        /// </summary>
        /// <param name="ComPort">Com port.</param>
        private void addDevice(string ComPort)
        {
            try
            {
                // Events for ports not registered in ViewDidLoad are ignored.
                if (this.ComPorts.Contains(ComPort))
                {
                    // Only the first page bound to this port is handled; the break after attaching
                    // ends the search.
                    foreach (var tabViewItem in deviceTabsControl.Items)
                    {
                        NSBox background = tabViewItem.View as NSBox;
                        DeviceConfigPage configPage = background.ContentView.Subviews[0] as DeviceConfigPage;

                        if (configPage.ComPort == ComPort)
                        {
                            if(devAdded[ComPort] == true) //Fix for a growing player where the usb device gets detected 2 - 3 times
							{
								return;
							}
							devAdded[ComPort] = true;

                            // Media serial matching: the device's serial is compared with XML
                            // package files in working/pak-common, and the first match is passed
                            // to UpdatemMediaSerial. Every failure path, and any exception, jumps
                            // to attach, so the device is attached whether or not a match is
                            // found.
                            setGlobalResume();

							/***CODE TO SET MEDIA SERIAL NUMBER *START**/
							uint serialNumLocal = 0;
							uint serialNumRemote = 0;
							string[] lines = { };
							try
							{
								int serialChunks = DeviceUpdater.GetMediaSerialChunks(ComPort);
								// Zero chunks means no serial can be read. The device is then
								// attached without one.
								if (serialChunks == 0)
								{ //Number of chunks is zero, so, sorry but we can't do anything.
									goto attach;
								}

								// Asks for the serial up to serialChunks times and stops at the
								// first reply that is non-null with a non-empty first line.
								// Example: with 3 chunks and replies null, then a blank first
								// line, then a good reply, the loop stops on the third. If no
								// reply is good, lines keeps the last one.
								for (int i = 0; i < serialChunks; i++)
								{
									lines = DeviceUpdater.GetMediaSerial(ComPort);
									if (lines == null)
									{
										continue;
									}
									else if (lines[0] == "")
									{
										continue;
									}
									break; //We got the result, so get out of the loop.
								}
								// The reply needs the device name in lines[0] and the numeric
								// serial in lines[1]. Any failure here attaches the device
								// without a serial, as above.
								if ((lines == null) || (lines.Length < 2))
								{
									goto attach;
								}
								// A second line that is not a number, or is outside the uint range
								// (negative, or above 4294967295), attaches without a serial.
								if (UInt32.TryParse(lines[1], out serialNumRemote) == false)
								{
									goto attach;
								}
								// The search is relative to the process working directory.
								// downloadDir is then reused as the base for file-path values
								// resolved further down.
								DirectoryInfo downloadDir = new DirectoryInfo(System.Environment.CurrentDirectory);
								if (downloadDir.GetDirectories("working").Length > 0)
								{
									downloadDir = downloadDir.GetDirectories("working")[0];
								}
								else
								{
									goto attach;
								}

								DirectoryInfo pakDir = null;
								if (downloadDir.GetDirectories("pak-common").Length > 0)
								{
									pakDir = downloadDir.GetDirectories("pak-common")[0];
								}
								else
								{
									goto attach;
								}
								// First pass: counts device entries whose text equals the reported
								// name, across all XML files. Files that fail to load are skipped.
								// A file whose third and fourth header children both have content
								// uses the single-device layout and adds nothing to the count. So
								// if every file uses that layout, the count stays 0 and the device
								// attaches without a serial.
								int compatibleDeviceCount = 0;
								for (int j = 0; j < pakDir.GetFiles("*.xml").Length; j++)
								{
									XmlDocument doc;
									try
									{

										doc = new XmlDocument();
										doc.XmlResolver = null;
										doc.LoadXml(System.IO.File.ReadAllText(pakDir.GetFiles("*.xml")[j].FullName));
									}
									catch
									{
										continue;
									}
									if (doc != null)
									{
										try
										{
											XmlNode node = doc.FirstChild.NextSibling.FirstChild.FirstChild;
											if ((node.FirstChild.NextSibling.NextSibling.FirstChild != null) && (node.FirstChild.NextSibling.NextSibling.NextSibling.FirstChild != null))
											{
												string xmlDevice = node.FirstChild.NextSibling.NextSibling.FirstChild.Value;
												if ((xmlDevice == "4Sight3HD") || (xmlDevice == "4Store3HD"))
												{
													continue;
												}
											}
											else
											{
												while (node != null)
												{
													if ((node.Name == "device") && (node.FirstChild.Value == lines[0]))
													{
														compatibleDeviceCount++;
													}
													node = node.NextSibling;
												}
											}
										}
										catch (Exception ex)
										{
											// A file whose node path throws (for example a missing
											// child) is written to debug output and skipped.
											System.Diagnostics.Debug.Write(ex.StackTrace + "\r\n");
											System.Diagnostics.Debug.Write(ex.Message + "\r\n");
										}
									}
								}
								if (compatibleDeviceCount < 1)
								{
									goto attach;
								}
								// Second pass: the full file scan is repeated once per counted
								// entry. Any match jumps to attach, so repeats only run while
								// nothing has matched.
								for (int i = 0; i < compatibleDeviceCount; i++)
								{
									for (int j = 0; j < pakDir.GetFiles("*.xml").Length; j++)
									{
										XmlDocument doc = null;
										try
										{

											doc = new XmlDocument();
											doc.XmlResolver = null;
											doc.LoadXml(System.IO.File.ReadAllText(pakDir.GetFiles("*.xml")[j].FullName));
										}
										catch
										{
											continue;
										}
										if (doc != null)
										{
											List<string> lst = new List<string>();
											// The name is rewritten in place by two substring
											// replacements, after the first pass compared the
											// unmodified name. The rewrite carries over to every
											// later comparison.
											lines[0] = lines[0].Replace("4Store", "4Sight");
											lines[0] = lines[0].Replace("3HD", "3");

											try
											{
												// Single-device layout: the device name is the third
												// header child, and the serial is the sibling after
												// the first child of the fourth. A name and serial
												// match passes this XML file itself to
												// UpdatemMediaSerial. A serial that UInt32.Parse
												// rejects throws and skips the file through the
												// catch below.
												XmlNode node = doc.FirstChild.NextSibling.FirstChild.FirstChild;
												if ((node.FirstChild.NextSibling.NextSibling.FirstChild != null) && (node.FirstChild.NextSibling.NextSibling.NextSibling.FirstChild != null))
												{
													string xmlDevice = node.FirstChild.NextSibling.NextSibling.FirstChild.Value;
													node = node.FirstChild.NextSibling.NextSibling.NextSibling.FirstChild; // File node
													if ((xmlDevice == lines[0]) && node.NextSibling != null)
													{
														serialNumLocal = UInt32.Parse(node.NextSibling.Value);
														if (serialNumLocal == serialNumRemote)
														{ //Then we have a match, process the file...
															// The first matching package is applied, and the
															// device is attached.
															DeviceUpdater.UpdatemMediaSerial(ComPort, pakDir.GetFiles("*.xml")[j].FullName);
															goto attach;
														}
													}
												}
												else
												{
													// List layout: the current file's path is added once
													// per device node whose text equals the name. All
													// entries in lst are therefore the same path.
													while (node != null)
													{
														while ((node != null) && (node.Name != "device"))
														{
															node = node.NextSibling;
														}
														if (node == null)
														{
															break;
														}
														if (node.FirstChild.Value == lines[0])
														{
															lst.Add(pakDir.GetFiles("*.xml")[j].FullName);
														}
														node = node.NextSibling;
													}

													// For one specific remote serial value this loop is
													// skipped entirely. Each pass searches the same doc,
													// and lst[k] is only the path handed over on a
													// match.
													for (int k = 0; (k < lst.Count) && (serialNumRemote != 38141960); k++)
													{
														// Finds the first package-file sibling, then the
														// first following i:type node whose text is the
														// package type checked below. The serial is the text
														// of the node after it. If no such node exists, the
														// lst loop ends.
														node = doc.FirstChild.NextSibling.FirstChild.NextSibling.FirstChild;
														while ((node != null) && (node.Name != "package-file"))
														{
															node = node.NextSibling;
														}
														while (node != null)
														{ //Again breaking the loop on first condition
															while ((node != null) && (node.Name != "i:type"))
															{
																node = node.NextSibling;
															}
															if (node == null)
															{
																break;
															}
															if (node.FirstChild.Value == "PackageF_X_Y_TypeFile")
															{
																break;
															}
															node = node.NextSibling;
														}
														if (node == null)
														{ //xml does not fit here!
															break;
														}
														else
														{
															serialNumLocal = UInt32.Parse(node.NextSibling.FirstChild.Value);
														}
														if (serialNumLocal == serialNumRemote)
														{
															DeviceUpdater.UpdatemMediaSerial(ComPort, lst[k]);
															goto attach;
														}

														//Time to parse second level, we have gone too deep in case of a single file like 1.0.0.0
														node = doc.FirstChild.NextSibling.FirstChild.FirstChild.NextSibling.NextSibling.FirstChild;
														// Each pak-file-entry is read as (device, internal
														// model) from its second and third children,
														// defaulting to an empty name and 0 when a child has
														// no content. A match on both needs a usable
														// file-path under the working directory before the
														// update is made.
														string sensorDevice;
														uint sensorInternalModel;
														while (node != null)
														{
															sensorDevice = "";
															sensorInternalModel = 0;
															while ((node != null) && (node.Name != "pak-file-entry"))
															{
																node = node.NextSibling;
															}
															if (node == null)
															{
																break;
															}
															if (node.FirstChild.NextSibling.FirstChild != null)
															{
																sensorDevice = node.FirstChild.NextSibling.FirstChild.Value;
															}
															if (node.FirstChild.NextSibling.NextSibling.FirstChild != null)
															{
																sensorInternalModel = UInt32.Parse(node.FirstChild.NextSibling.NextSibling.FirstChild.Value);
															}

															if ((sensorDevice == lines[0]) && (sensorInternalModel == serialNumRemote))
															{
																node = node.FirstChild;
																while ((node != null) && (node.Name != "file-path"))
																{
																	node = node.NextSibling;
																}
																// An entry with no file-path leaves node null, which
																// ends this scan without attaching; the next k is
																// then tried.
																if (node == null)
																{
																	break;
																}
																String xmlNodeValue = node.FirstChild.Value;
																if ((xmlNodeValue != "") && (xmlNodeValue != "None"))
																{
																	if (File.Exists(downloadDir.FullName + "/" + xmlNodeValue))
																	{
																		DeviceUpdater.UpdatemMediaSerial(ComPort, downloadDir.FullName + "/" + xmlNodeValue);
																		break;
																	}
																}
															}
															node = node.NextSibling;
														}
														// A non-null node here means the inner entry loop
														// broke on a match, so the search stops and the
														// device is attached.
														if (node != null)
														{
															goto attach;
														}
													}
												}
											}
											catch (Exception ex)
											{
												// Any failure while walking one file skips only that
												// file.
												continue;
											}
										}
									}
								}
							}
							catch (Exception ex)
							{
								// Any other failure in the serial code falls through to attach.
								; //Serious Problem!
							}
							/**CODE TO SET MEDIA SERIAL NUMBER *END***/
							
                            attach:
                            setDevConfigInProgress(ComPort, true);
                            // The in-progress flag is set before attaching and cleared only after
                            // the page and its UI are updated.
                            configPage.isDeviceAttached(true);
                            configPage.ContentVisible = true;
                            updateUIforSelectedDevice(ComPort, false);

                            setDevConfigInProgress(ComPort, false);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                print(ex.Message);
            }
        }

        /// <summary>
        /// Removes the Device at the specified comport.
        /// </summary>
        /// <param name="ComPort">Com port.</param>
        private void removeDevice(string ComPort)
        {
            try
            {
                if (this.ComPorts.Contains(ComPort))
                {
                    foreach (var tabViewItem in deviceTabsControl.Items)
                    {
                        NSBox background = tabViewItem.View as NSBox;
                        DeviceConfigPage configPage = background.ContentView.Subviews[0] as DeviceConfigPage;

                        if (configPage.ComPort == ComPort)
                        {
                            // Resetting the flag lets the next add event for this port run the
                            // full attach again.
                            devAdded[ComPort] = false;

                            setGlobalResume();
                            setDevConfigInProgress(ComPort, false);

                            configPage.isDeviceAttached(false);

                            configPage.ContentVisible = false;

                            updateUIforSelectedDevice(ComPort, false);

                            break;
                        }
                    }
                    // These two handlers are removed whenever a known port is removed, even if the
                    // other device is still attached. Removing a handler that is not subscribed
                    // does nothing.
                    DeviceUpdater.program7and8Changed -= program7and8Changed;
                    DeviceUpdater.Program7And8Attributes -= Program7And8Attributes;
                }
            }
            catch (Exception ex)
            {
                print(ex.Message);
            }
        }

        /// <summary>
        /// Changes the language selected by the user.
        /// </summary>
        /// <param name="sender">Sender.</param>
        [Action("changeLanguage:")]
        public void changeLanguage(NSMenuItem sender)
        {
            // The whole preference file is replaced by the chosen item's title. The culture of the
            // running process is not changed here.
            File.WriteAllText(FileService.Instance.getPrefFileName(), sender.Title);
        }

        // Shows or hides the log in the debug view.
        private void displayTextConsole(bool display)
        {
            // AppKit frames grow upward from the bottom-left origin. The window therefore gets 300
            // points taller and moves 300 down, so its top edge stays put. Calls must alternate
            // between showing and hiding, because two shows in a row grow the window twice.
            if (display)
            {
                scrollView.Frame = new CGRect(scrollView.Frame.X, scrollView.Frame.Y, scrollView.Frame.Width,
                          textView.TextStorage.Size.Height);
                this.View.Window.SetFrame(new CGRect(this.View.Window.Frame.X, this.View.Window.Frame.Y - 300,
                                                    this.View.Window.Frame.Width, this.View.Window.Frame.Height + 300), true);
            }
            else
            {
                scrollView.Frame = new CGRect(scrollView.Frame.X, scrollView.Frame.Y, scrollView.Frame.Width, 300);
                this.View.Window.SetFrame(new CGRect(this.View.Window.Frame.X, this.View.Window.Frame.Y + 300,
                                                    this.View.Window.Frame.Width, this.View.Window.Frame.Height - 300), true);
            }
        }

        /// <summary>
        /// Toggles the menu check, the shared development flag and the simulator menu items
        /// together, so the three stay in step.
        /// </summary>
        [Action("developmentMode:")]
        private void developmentMode(NSMenuItem sender)
        {
            try
            {
                if (sender.State == NSCellStateValue.On)
                {
                    sender.State = NSCellStateValue.Off;
                    Common.ConfigurationU4.developmentMode = false;
                    MenuItemService.GetInstance().hideSimulator();
                }
                else
                {
                    sender.State = NSCellStateValue.On;
                    Common.ConfigurationU4.developmentMode = true;
                    MenuItemService.GetInstance().showSimulator();
                }
            }
            catch (Exception ex)
            {
                print(ex.Message);
            }
        }

        /// <summary>
        /// The professional-mode menu item runs the same toggle as development mode.
        /// </summary>
        [Action("professionalMode:")]
        void SetProfessionalMode(NSMenuItem sender) => developmentMode(sender);
        /// <summary>
        /// Invoked when the user clicks openMenu.
        /// </summary>
        /// <param name="sender">Sender.</param>
        [Export("openDocument:")]
        void OpenDialog(NSObject sender)
        {
            // The process command-line arguments are passed on before opening, the same way
            // ViewDidAppear does.
            DocumentController controller = DocumentController.SharedDocumentController as DocumentController;
            controller.StandardArgs = Environment.GetCommandLineArgs();
            controller.OpenDocument(sender);
        }

        /// <summary>
        /// Invoked when the user clicks checkUpdates.
        /// </summary>
        /// <param name="sender">Sender.</param>
        [Export("searchForUpdates:")]
        void searchForUpdates(NSObject sender)
        {
            // The upgrade runs on a pool thread, and its exceptions stay in the returned task,
            // which is not awaited.
            Task.Run( () => DeviceUpdater.upgradeToolsMac());
        }


        /// <summary>
        /// Unlike consoleWrite, this queues the work onto the main thread, so it may be called from
        /// timer and task threads. Each text is prefixed with a newline, and the same size limit
        /// applies.
        /// </summary>
        private void print(string text)
        {
            BeginInvokeOnMainThread(() =>
            {
                textView.Update();

                if ((textView != null) && (textView.TextStorage != null) && (textView.TextStorage.Length + text.Length > consoleMaxLength))
                {
                    textView.TextStorage.DeleteRange(new NSRange(0, textView.TextStorage.Length));
                    textView.Value = "";
                }
                textView.TextStorage.Append(new NSAttributedString("\n" + text));

                textView.ScrollRangeToVisible(new NSRange(textView.TextStorage.Length, 0));
            });
        }
        /// <summary>
        /// Invoked on the Fs watch timer event.
        /// </summary>
        /// <param name="source">Source.</param>
        private void fsWatchTimerEvent(object source)
        {
            // Once the enable file is missing, the timer disables itself, and nothing here turns
            // it back on. A port missing from DeviceUpdater's state maps throws
            // KeyNotFoundException, which is printed and ends this tick.
            try
            {
                if (!File.Exists(FileService.Instance.enableFilesWatch))
                {
                    fsWatchTimer.Enabled = false;
                    return;
                }
                foreach (string ComPort in this.fsWatchList)
                {
                    // An idle port that is in fs state gets a status request. Otherwise a pool
                    // task appends the port's queued debug lines to its own log file and then
                    // clears the queue. With a tick about every second, this can start one task
                    // per tick.
                    if (DeviceUpdater.fsDeviceState[ComPort] && !DeviceUpdater.isSomeActionInProgress[ComPort])
                    {
                        print("(" + ComPort + ") Started Serial Port Status Request......");
                        DeviceUpdater.SerialPortStateStatus(ComPort);
                    }
                    else
                    {
                        Task.Run(( () => {
                            string[] list = DeviceUpdater.SerialPortDebugLog(ComPort);
                            for(int i = 0; i < list.Length; i++)
                            {
                                File.AppendAllText(FileService.Instance.getFile(ComPort + "Debug_Log.txt"), list[i]);
                            }
                            DeviceUpdater.clearQueue(ComPort);
                        }));
                    }
                }

                foreach (string ComPort in DeviceUpdater.ComPorts)
                {
                    DeviceUpdater.DeviceAvailableToConnect(ComPort);
                }
            }
            catch (Exception ex)
            {
                print(ex.Message);
            }
        }

        private void getUSBDevices()
        {
        }

        [Outlet]
        AppKit.NSTabView deviceTabsControl { get; set; }

        [Outlet]
        AppKit.NSTabViewItem noConnectionPage { get; set; }

        [Outlet]
        AppKit.NSScrollView scrollView { get; set; }

        [Outlet]
        AppKit.NSTextView textView { get; set; }

        /// <summary>
        /// Each outlet is disposed and set to null, so a second call finds nothing left to release.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (noConnectionPage != null)
            {
                noConnectionPage.Dispose();
                noConnectionPage = null;
            }

            if (scrollView != null)
            {
                scrollView.Dispose();
                scrollView = null;
            }
            if (textView != null)
            {
                textView.Dispose();
                textView = null;
            }
            if (deviceTabsControl != null)
            {
                deviceTabsControl.Dispose();
                deviceTabsControl = null;
            }
        }
    }
}
