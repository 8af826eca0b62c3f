namespace C4updater.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class messages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal messages() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("C4updater.Properties.messages", typeof(messages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AboutC4 {
            get {
                return ResourceManager.GetString("AboutC4", resourceCulture);
            }
        }
        
        internal static string AlreadyRunning {
            get {
                return ResourceManager.GetString("AlreadyRunning", resourceCulture);
            }
        }
        
        internal static string AvailableVersion {
            get {
                return ResourceManager.GetString("AvailableVersion", resourceCulture);
            }
        }
        
        internal static string DeviceConnect {
            get {
                return ResourceManager.GetString("DeviceConnect", resourceCulture);
            }
        }
        
        internal static string DeviceFound {
            get {
                return ResourceManager.GetString("DeviceFound", resourceCulture);
            }
        }
        
        internal static string DeviceSwVersion {
            get {
                return ResourceManager.GetString("DeviceSwVersion", resourceCulture);
            }
        }
        
        internal static string DoLocalUpdate {
            get {
                return ResourceManager.GetString("DoLocalUpdate", resourceCulture);
            }
        }
        
        internal static string DownloadError {
            get {
                return ResourceManager.GetString("DownloadError", resourceCulture);
            }
        }
        
        internal static string FailedUpdate {
            get {
                return ResourceManager.GetString("FailedUpdate", resourceCulture);
            }
        }
        
        internal static string InvalidUpdate {
            get {
                return ResourceManager.GetString("InvalidUpdate", resourceCulture);
            }
        }
        
        internal static string LocalUpdate {
            get {
                return ResourceManager.GetString("LocalUpdate", resourceCulture);
            }
        }
        
        internal static string MainTitle {
            get {
                return ResourceManager.GetString("MainTitle", resourceCulture);
            }
        }
        
        internal static string MainTitleSuffix {
            get {
                return ResourceManager.GetString("MainTitleSuffix", resourceCulture);
            }
        }
        
        internal static string Multiple {
            get {
                return ResourceManager.GetString("Multiple", resourceCulture);
            }
        }
        
        internal static string MultipleDevices {
            get {
                return ResourceManager.GetString("MultipleDevices", resourceCulture);
            }
        }
        
        internal static string NewUpdateAll {
            get {
                return ResourceManager.GetString("NewUpdateAll", resourceCulture);
            }
        }
        
        internal static string NewUpdateSingle {
            get {
                return ResourceManager.GetString("NewUpdateSingle", resourceCulture);
            }
        }
        
        internal static string NoUpdatesAvailable {
            get {
                return ResourceManager.GetString("NoUpdatesAvailable", resourceCulture);
            }
        }
        
        internal static string SearchForUpdate {
            get {
                return ResourceManager.GetString("SearchForUpdate", resourceCulture);
            }
        }
        
        internal static string SuccessfulUpdate {
            get {
                return ResourceManager.GetString("SuccessfulUpdate", resourceCulture);
            }
        }
        
        internal static string SuccessfulUpdateAll {
            get {
                return ResourceManager.GetString("SuccessfulUpdateAll", resourceCulture);
            }
        }
        
        internal static string UpdateResults {
            get {
                return ResourceManager.GetString("UpdateResults", resourceCulture);
            }
        }

        internal static string PleaseRestart {
            get {
                return ResourceManager.GetString("PleaseRestart", resourceCulture);
            }
        }

        internal static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }

        internal static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }

        internal static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }

        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }

        internal static string Abort {
            get {
                return ResourceManager.GetString("Abort", resourceCulture);
            }
        }

        internal static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }

        internal static string Ignore {
            get {
                return ResourceManager.GetString("Ignore", resourceCulture);
            }
        }

        internal static string NewGUIAvailable {
            get {
                return ResourceManager.GetString("NewGUIAvailable", resourceCulture);
            }
        }

        internal static string AvailableSoftware {
            get {
                return ResourceManager.GetString("AvailableSoftware", resourceCulture);
            }
        }
    }
}
