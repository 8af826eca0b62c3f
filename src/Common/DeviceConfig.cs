/*
 * Carries device settings between an XML configuration file and a ConfigUIState. Each setting is a
 * nested class that implements ConfigField and holds its current value and an XmlPath telling
 * where that value lives in the document. SaveXML loads the file, asks every field in
 * ConfigFieldsList to write itself into the loaded document in list order, makes sure an XML
 * declaration leads the document, and writes the result back to the same path. CodecOpusField
 * splits one item into seventeen members, each with its own path, and writes only the members that
 * hold a value.
 */
using Utils;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Xml;

namespace Common {
    internal partial class DeviceConfig {

        /// <summary>
        /// Address of one value in the document: the item element and its version, the member name
        /// and index, and optionally a nested element name and index under the member (such as
        /// uint8_t or ascii_string). Initializers that omit the nested pair leave ComplexMemberName
        /// null and ComplexMemberIndex 0.
        /// </summary>
        private struct XmlPath {
            public string ItemName;
            public string ItemVersion;
            public string MemberName;
            public int MemberIndex;
            public string ComplexMemberName;
            public int ComplexMemberIndex;
        }

        private partial class NameField : ConfigField {

            /// <summary>
            /// Starts as an empty string, not null.
            /// </summary>
            private string Value = string.Empty;

            /// <summary>
            /// The display name sits in cost_fields version_1_0 under device_display_name, inside
            /// an ascii_string element.
            /// </summary>
            private XmlPath XmlLocation = new XmlPath {
                ItemName = "cost_fields",
                ItemVersion = "version_1_0",
                MemberName = "device_display_name",
                MemberIndex = 0,
                ComplexMemberName = "ascii_string",
                ComplexMemberIndex = 0
            };


            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        private partial class VoicePromptLanguageField : ConfigField {

            /// <summary>
            /// The three languages are numbered 0 to 2 in declaration order, so LENGTH equals 3,
            /// the number of languages, as long as new entries go before it.
            /// </summary>
            private enum VoicePromptLanguageEnum {
                ENGLISH = 0,
                GERMAN,
                FRENCH,
                LENGTH // Always last
            }

            /// <summary>
            /// The default of the enum is its zero member, ENGLISH.
            /// </summary>
            private VoicePromptLanguageEnum Value = default(VoicePromptLanguageEnum);

            /// <summary>
            /// No nested element is given, so ComplexMemberName is null here.
            /// </summary>
            private XmlPath XmlLocation = new XmlPath {
                ItemName = "cost_fields",
                ItemVersion = "version_1_0",
                MemberName = "system_language",
                MemberIndex = 0
            };


            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        private partial class VolumePercentField : ConfigField {

            /// <summary>
            /// A uint that starts at 0. Its path below places it in the speechdata item inside a
            /// uint8_t element.
            /// </summary>
            private uint Value = default(uint);

            private XmlPath XmlLocation = new XmlPath {
                ItemName = "speechdata",
                ItemVersion = "version_1_0",
                MemberName = "volume_percent",
                MemberIndex = 0,
                ComplexMemberName = "uint8_t",
                ComplexMemberIndex = 0
            };


            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        private partial class MutedNotificationIntervalField : ConfigField {

            /// <summary>
            /// Allowed intervals in seconds, 13 entries with entry 0 meaning off. For example,
            /// position 2 holds 60 * 5 = 300 and position 5 holds 60 * 60 * 1 = 3600.
            /// </summary>
            private static readonly List<uint> MutedIntervalValues = new List<uint>() {
                0, // -> Off
                60 * 1, // 1 Minute
                60 * 5, // 5 Minutes
                60 * 10, // 10 Minutes
                60 * 30, // 30 Minutes
                60 * 60 * 1, // 1 Hour
                60 * 60 * 2, // 2 Hours
                60 * 60 * 3, // 3 Hours
                60 * 60 * 4, // 4 Hours
                60 * 60 * 5, // 5 Hours
                60 * 60 * 6, // 6 Hours
                60 * 60 * 7, // 7 Hours
                60 * 60 * 8 // 8 Hours
            };

            /// <summary>
            /// Seconds, matching the _s suffix of the member name. The default 0 equals the off
            /// entry at position 0 of the list above.
            /// </summary>
            private uint Value = default(uint);

            private XmlPath XmlLocation = new XmlPath {
                ItemName = "cost_fields",
                ItemVersion = "version_1_0",
                MemberName = "muted_notification_interval_s",
                MemberIndex = 0
            };


            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        private partial class LowBatteryNotificationIntervalField : ConfigField {

            /// <summary>
            /// Allowed intervals in seconds, 7 entries from 0 (off) up to 60 * 10 = 600 at position
            /// 6.
            /// </summary>
            private static readonly List<uint> LowBatteryIntervalValues = new List<uint>() {
                0, // -> Off
                60 * 1, // 1 Minute
                60 * 2, // 2 Minutes
                60 * 3, // 3 Minutes
                60 * 4, // 4 Minutes
                60 * 5, // 5 Minutes
                60 * 10 // 10 Minutes
            };

            private uint Value = default(uint);

            private XmlPath XmlLocation = new XmlPath {
                ItemName = "cost_fields",
                ItemVersion = "version_1_0",
                MemberName = "low_battery_notification_interval_s",
                MemberIndex = 0
            };


            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        private partial class AutoPowerOffIntervalField : ConfigField {

            /// <summary>
            /// Allowed intervals in seconds, 10 entries. For example, position 1 is 600, position 8
            /// is 60 * 60 * 12 = 43200, and the last, position 9, is 86400.
            /// </summary>
            private static readonly List<uint> AutoPowerOffValues = new List<uint>() {
                0, // -> Off
                60 * 10,
                60 * 20,
                60 * 30,
                60 * 60 * 1,
                60 * 60 * 2,
                60 * 60 * 3,
                60 * 60 * 6,
                60 * 60 * 12,
                60 * 60 * 24 // 24 Hours
            };

            private uint Value = default(uint);

            private XmlPath XmlLocation = new XmlPath {
                ItemName = "cost_fields",
                ItemVersion = "version_1_0",
                MemberName = "auto_power_off_interval_s",
                MemberIndex = 0
            };


            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        private partial class BTVolumePromptsActiveField : ConfigField {

            /// <summary>
            /// Value starts false while DefaultValue is true, so the two differ until Value is
            /// assigned.
            /// </summary>
            private bool Value = default(bool);
            private bool DefaultValue = true;

            private XmlPath XmlLocation = new XmlPath {
                ItemName = "cost_fields",
                ItemVersion = "version_1_0",
                MemberName = "bt_volume_prompts_active",
                MemberIndex = 0
            };


            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        private partial class DeviceTypeField : ConfigField {

            /// <summary>
            /// Numbered 0 to 2 in declaration order, with LENGTH equal to 3, the count of device
            /// types.
            /// </summary>
            private enum DeviceTypeEnum {
                DYNAMIC_TALKER = 0,
                FIXED_TALKER,
                LISTENER_ONLY,
                LENGTH // Always last
            }

            /// <summary>
            /// The default is the zero member, DYNAMIC_TALKER.
            /// </summary>
            private DeviceTypeEnum Value = default(DeviceTypeEnum);

            private XmlPath XmlLocation = new XmlPath {
                ItemName = "cost_fields",
                ItemVersion = "version_1_0",
                MemberName = "device_type",
                MemberIndex = 0
            };


            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        private partial class CodecOpusField : ConfigField {

            /// <summary>
            /// Static path of the whole Opus item. Every member path copies ItemName and
            /// ComplexMemberName from here, so changing either here moves all seventeen members.
            /// ItemVersion is repeated as a literal in each member, so a version change has to be
            /// made in every one of them.
            /// </summary>
            private static readonly XmlPath XmlLocation = new XmlPath {
                ItemName = "codec_opus_config",
                ItemVersion = "version_3_0",
                MemberName = "data",
                MemberIndex = 0,
                ComplexMemberName = "uint8_t",
                ComplexMemberIndex = 0
            };

            /// <summary>
            /// One codec setting kept as text. A null Value means nothing has been read or set for
            /// it, and WriteToXml skips it. A non-null Value is written verbatim as node text.
            /// </summary>
            private class XmlMember {
                public string Value = null;
                public string DefaultValue = null;
                public XmlPath XmlLocation;
            }
            /// <summary>
            /// The constructor gives these members MemberIndex 1 through 17 in the order they are
            /// declared here.
            /// </summary>
            private XmlMember etsi_bitrate;
            private XmlMember apptype;
            private XmlMember bandwidth;
            private XmlMember bitrate;
            private XmlMember vbr;
            private XmlMember complexity;
            private XmlMember signal_type;
            private XmlMember dtx;
            private XmlMember lsb_depth;
            private XmlMember inband_fec;
            private XmlMember packet_loss_perc;
            private XmlMember enable_comfort_noise;
            private XmlMember vad_percent;
            private XmlMember enable_periodic_dtx_frame;
            private XmlMember lbr_mode_enabled;
            private XmlMember lbr_bitrate;
            private XmlMember lbr_slot_capacity;

            /// <summary>
            /// WriteToXml walks only this list, in this order. A member that is built but not added
            /// here is never written.
            /// </summary>
            private List<XmlMember> MembersOfCurrentVersion;

            /// <summary>
            /// Builds a path for each member. The paths differ only in MemberName and MemberIndex,
            /// and ComplexMemberIndex stays 0 throughout.
            /// </summary>
            public CodecOpusField()
            {
                etsi_bitrate = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "etsi_bitrate",
                        MemberIndex = 1,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                apptype = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "apptype",
                        MemberIndex = 2,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                bandwidth = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "bandwidth",
                        MemberIndex = 3,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                bitrate = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "bitrate",
                        MemberIndex = 4,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                vbr = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "vbr",
                        MemberIndex = 5,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                complexity = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "complexity",
                        MemberIndex = 6,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                signal_type = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "signal_type",
                        MemberIndex = 7,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                dtx = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "dtx",
                        MemberIndex = 8,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                lsb_depth = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "lsb_depth",
                        MemberIndex = 9,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                inband_fec = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "inband_fec",
                        MemberIndex = 10,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                packet_loss_perc = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "packet_loss_perc",
                        MemberIndex = 11,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                enable_comfort_noise = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "enable_comfort_noise",
                        MemberIndex = 12,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                vad_percent = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "vad_percent",
                        MemberIndex = 13,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                enable_periodic_dtx_frame = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "enable_periodic_dtx_frame",
                        MemberIndex = 14,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                lbr_mode_enabled = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "lbr_mode_enabled",
                        MemberIndex = 15,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                lbr_bitrate = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "lbr_bitrate",
                        MemberIndex = 16,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };
                lbr_slot_capacity = new XmlMember {
                    XmlLocation = new XmlPath {
                        ItemName = CodecOpusField.XmlLocation.ItemName,
                        ItemVersion = "version_3_0",
                        MemberName = "lbr_slot_capacity",
                        MemberIndex = 17,
                        ComplexMemberName = CodecOpusField.XmlLocation.ComplexMemberName,
                        ComplexMemberIndex = 0
                    }
                };

                // The same seventeen members in the same order as their MemberIndex values, 1 to
                // 17.
                MembersOfCurrentVersion = new List<XmlMember>() {
                    etsi_bitrate,
                    apptype,
                    bandwidth,
                    bitrate,
                    vbr,
                    complexity,
                    signal_type,
                    dtx,
                    lsb_depth,
                    inband_fec,
                    packet_loss_perc,
                    enable_comfort_noise,
                    vad_percent,
                    enable_periodic_dtx_frame,
                    lbr_mode_enabled,
                    lbr_bitrate,
                    lbr_slot_capacity
                };
            }

            /// <summary>
            /// For each member with a value, the member's node is located and the text of its first
            /// child is replaced. For example, with bitrate.Value set to "24000", the path asks for
            /// member bitrate at index 4 with a uint8_t element at index 0, and that node's first
            /// child's text becomes "24000".
            /// </summary>
            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                foreach (XmlMember Member in MembersOfCurrentVersion)
                {
                    // Exit if no value of this member has been read from XML or set by UI
                    if (Member.Value == null)
                    {
                        // The continue moves on to the next member, so the members after it are
                        // still written.
                        Console.WriteLine("Value is null");
                        continue;
                    }

                    // The document goes in by ref together with the member's full path. The helper
                    // returns the node that is then edited in place.
                    XmlNode Node = DeviceConfigHelpers.FindNode(ref XmlDoc, Member.XmlLocation);
                    // This line sits outside the try, so an exception raised here propagates
                    // without the logging done by the catch below.
                    Console.WriteLine("Got node " + Node.Name);
                    try {
                        
                        // The value is taken to be the node's first child. A node without children
                        // makes NodeValue null; that error is logged and thrown on, so SaveXML
                        // leaves the file as it was.
                        XmlNode NodeValue = Node.FirstChild;
                    Console.WriteLine("Got NodeValue: " + NodeValue.InnerText);
                    // Setting InnerText replaces the whole content of the first child with a
                    // single text value.
                    NodeValue.InnerText = Member.Value;
                    Console.WriteLine("Changed NodeValue to: " + NodeValue.InnerText);
                    } catch(Exception ex) {
                        Console.WriteLine(ex);
                        // The bare throw keeps the original stack trace. It ends the loop, so
                        // later members are not written and the caller's file write is never
                        // reached.
                        throw;
                    }
                }
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                
            }
        }

        /// <summary>
        /// Contract every setting class follows: it reads and writes its value on both sides, the
        /// XML document and ConfigUIState. The read methods return a Result.
        /// </summary>
        private interface ConfigField {
            
            // Copy the values of this from another DeviceConfig
            ConfigField Copy();

            Result ReadFromXml(ref XmlDocument XmlDoc);
            /// <summary>
            /// The document is a reference type, so node edits are visible to the caller even
            /// without ref. The ref also lets a method replace the caller's document object itself.
            /// </summary>
            void WriteToXml(ref XmlDocument XmlDoc);

            Result ReadFromUI(ref ConfigUIState UI);
            void WriteToUI(ref ConfigUIState UI);

        }

        /// <summary>
        /// SaveXML writes these fields in list order. A setting absent from this list is left
        /// untouched in the saved file.
        /// </summary>
        private List<ConfigField> ConfigFieldsList;

        /// <summary>
        /// Names of XML items, held in a public static list that is shared by every DeviceConfig
        /// and can be changed by any caller.
        /// </summary>
        public static List<string> SupportedItemsList = new List<string>() {
            "codec_opus_config",
            "codec_fec_config",
            "codec_bpf_config",
            "codec_acf_config",
            "speech_packet",
            "speechdata"

        };

        /// <summary>
        /// Private, so instances can only be created from inside DeviceConfig.
        /// </summary>
        private DeviceConfig()
        {

        }

        public void FromConfig(DeviceConfig config)
        {
            
        }

        /// <summary>
        /// Updates the file in place. Loading the existing file first means elements no field
        /// writes keep their content. Writing the file is the last step, so an exception from any
        /// field leaves the file on disk as it was.
        /// </summary>
        public void SaveXML(string FilePath)
        {
            XmlDocument XmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // while it loads.
            XmlDoc.XmlResolver = null;
            XmlDoc.Load(FilePath);

            foreach (ConfigField Field in ConfigFieldsList)
            {
                Field.WriteToXml(ref XmlDoc);
            }

            // OuterXml contains a declaration only if the document has a declaration node. A file
            // that starts directly with its root element gains <?xml version="1.0"
            // encoding="utf-8"?> in front of it.
            if (!(XmlDoc.FirstChild is XmlDeclaration))
            {
                XmlDoc.InsertBefore(XmlDoc.CreateXmlDeclaration("1.0", "utf-8", null), XmlDoc.FirstChild);
            }

            // OuterXml has no indentation added. PreserveWhitespace was left at its default of
            // false, so whitespace-only text from the original file was dropped on load, and the
            // saved file can lose its original line breaks and indentation.
            File.WriteAllText(FilePath, XmlDoc.OuterXml);
        }
    }
}
