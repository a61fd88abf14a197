/*
 * Holds a device's settings, configuration, sync data, contacts and forms in memory, moving them
 * between an XML file and a connected device. Load fills the collections from table elements keyed
 * by a tableName attribute, with LoadForms handling the forms table. Store writes the settings,
 * configuration, contacts and sync data tables back out as XML. ApplyUpdates turns each collection
 * into line commands sent through WriteTable, after GetTable has matched the table name and the
 * device's reported table version against the known table definitions.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System;
using System.Linq;
using System.IO;
using System.Text;
using TableInfo = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes.inReachSE.TableInfo;

namespace AldeFen.Common.Devices.Usb
{
    public class DeviceConfig
    {
        /// <summary>
        /// Key/value tables; a null value is sent to the device as a delete of that key rather than
        /// an insert.
        /// </summary>
        public Dictionary<string, string> settings = new Dictionary<string, string>();
        public Dictionary<string, string> configuration = new Dictionary<string, string>();
        public Dictionary<string, string> syncData = new Dictionary<string, string>();
        public List<string> contacts = new List<string>();
        public List<SEForm> forms = new List<SEForm>();

        /// <summary>
        /// Expected table versions: ApplyUpdates throws when the device reports a different
        /// version, and Store writes these as each table's version attribute.
        /// </summary>
        int settingsVersion = 1;
        int configurationVersion = 1;
        int contactsVersion = 3;
        int syncDataVersion = 1;
        int formsVersion = 1;
        int fieldsVersion = 1;

        public DeviceConfig()
        {
        }

        #region Device/Disk Access
        /// <summary>
        /// Clearing first makes a reload replace the earlier contents instead of merging with them.
        /// Failures surface as exceptions (missing tableName or key attribute, unreadable file), so
        /// the return value is always true.
        /// </summary>
        public bool Load(string fileName)
        {
            settings.Clear();
            configuration.Clear();
            syncData.Clear();
            contacts.Clear();
            forms.Clear();

            var doc = XDocument.Load(fileName);
            foreach (var tableElement in doc.Root.Elements())
            {
                var tableName = GetAttributeOrThrow(tableElement, "tableName");
                // At most one of dict and list is set; when neither is, as for the forms table or
                // an unknown name, that table's entries are skipped here.
                Dictionary<string, string> dict = null;
                List<string> list = null;
                if (tableName.ToLower().Equals("settings")) { dict = settings; }
                else if (tableName.ToLower().Equals("configuration")) { dict = configuration; }
                else if (tableName.ToLower().Equals("contacts")) { list = contacts; }
                else if (tableName.ToLower().Equals("syncdata")) { dict = syncData; }
                foreach (var entryElement in tableElement.Elements())
                {
                    if (dict != null)
                    {
                        // The indexer overwrites, so a duplicate key keeps its last value instead
                        // of throwing.
                        dict[GetAttributeOrThrow(entryElement, "key")] = entryElement.Value;
                    }
                    else if (list != null)
                    {
                        list.Add(entryElement.Value);
                    }
                }
            }
            // Forms are read in a second pass over the same document, into the list cleared above.
            LoadForms(doc, forms);
            return true;
        }

        /// <summary>
        /// Appends to the given list without clearing it. Table names match case-insensitively, but
        /// only child elements named exactly "form" are read, while the names inside a form are
        /// lowercased before matching.
        /// </summary>
        public bool LoadForms(XDocument doc, List<SEForm> forms)
        {
            foreach (var tableElement in doc.Root.Elements())
            {
                var tableName = GetAttributeOrThrow(tableElement, "tableName");

                if (tableName.ToLower().Equals("forms"))
                {
                    foreach (var formsElement in tableElement.Elements())
                    {
                        if (formsElement.Name.ToString().Equals("form"))
                        {
                            var form = new SEForm();
                            forms.Add(form);
                            // Convert.ToUInt16 throws on a non-numeric id or one above 65535.
                            form.id = Convert.ToUInt16(GetAttributeOrThrow(formsElement, "id"));
                            foreach (var formElement in formsElement.Elements())
                            {
                                // Unrecognised child elements are ignored, and a repeated title,
                                // destination, prefix or delimiter keeps the last one.
                                switch (formElement.Name.ToString().ToLower())
                                {
                                    case "title": form.title = formElement.Value; break;
                                    case "destination": form.destination = formElement.Value; break;
                                    case "prefix": form.prefix = formElement.Value; break;
                                    case "delimiter": form.delimiter = formElement.Value; break;
                                    case "field":
                                        {
                                            var field = new SEFormField();
                                            form.fields.Add(field);
                                            field.id = Convert.ToUInt16(GetAttributeOrThrow(formElement, "id"));
                                            foreach (var node in formElement.Elements())
                                            {
                                                var nodeValue = node.Value;
                                                switch (node.Name.ToString().ToLower())
                                                {
                                                    case "name": field.name = nodeValue; break;
                                                    case "type": field.type = SEFormField.FieldType(nodeValue); break;
                                                    case "length": field.length = Convert.ToInt32(nodeValue); break;
                                                    // Only the exact string "Y" gives true; "y" or "Yes"
                                                    // give false.
                                                    case "required": field.required = nodeValue.Equals("Y"); break;
                                                    case "default": field.defaultValue = nodeValue; break;
                                                    case "min": field.minValue = Convert.ToInt32(nodeValue); break;
                                                    case "max": field.maxValue = Convert.ToInt32(nodeValue); break;
                                                    // ApplyUpdates joins a field's values with commas
                                                    // into one quoted column, so commas inside a value
                                                    // are turned into hyphens first; "1,000" becomes
                                                    // "1-000".
                                                    case "value": nodeValue = nodeValue.Replace(",", "-"); field.values.Add(nodeValue); break;
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        private string GetAttributeOrThrow(XElement element, string attrName)
        {
            var attr = element.Attribute(attrName);
            if (attr == null)
            {
                throw new Exception("Missing Attribute " + attrName + " in Element " + element.Name);
            }
            return attr.Value;
        }

        /// <summary>
        /// A null value is written as an empty element, so after a reload that key holds "" rather
        /// than null and is applied as an insert, not a delete.
        /// </summary>
        private static void AddValuesToElement(Dictionary<string, string> dict, XElement element)
        {
            foreach (var kv in dict)
            {
                var entry = new XElement("entry");
                entry.SetAttributeValue("key", kv.Key);
                entry.SetValue(kv.Value == null ? "" : kv.Value);
                element.Add(entry);
            }
        }
        private static void AddValuesToElement(List<string> list, XElement element)
        {
            foreach (var v in list)
            {
                var entry = new XElement("entry");
                entry.SetValue(v);
                element.Add(entry);
            }
        }

        /// <summary>
        /// Both Store overloads build the same document and always return true; save errors come
        /// out as exceptions.
        /// </summary>
        public bool Store(string fileName)
        {
            var doc = Store();
            doc.Save(fileName);
            return true;
        }

        public bool Store(StreamWriter writer)
        {
            var doc = Store();
            doc.Save(writer);
            return true;
        }

        /// <summary>
        /// Tables are written in the order Settings, Configuration, Contacts, SyncData with
        /// capitalised names, which Load still matches because it compares names
        /// case-insensitively. Forms are not part of this document.
        /// </summary>
        private XDocument Store()
        {
            var doc = new XDocument();
            var root = new XElement("root");
            doc.Add(root);
            var t1 = new XElement("table");
            var t2 = new XElement("table");
            var t4 = new XElement("table");
            var t3 = new XElement("table");
            root.Add(t1);
            root.Add(t2);
            root.Add(t4);
            root.Add(t3);

            t1.SetAttributeValue("tableName", "Settings");
            t2.SetAttributeValue("tableName", "Configuration");
            t4.SetAttributeValue("tableName", "Contacts");
            t3.SetAttributeValue("tableName", "SyncData");
            t1.SetAttributeValue("version", settingsVersion);
            t2.SetAttributeValue("version", configurationVersion);
            t4.SetAttributeValue("version", contactsVersion);
            t3.SetAttributeValue("version", syncDataVersion);

            AddValuesToElement(settings, t1);
            AddValuesToElement(configuration, t2);
            AddValuesToElement(contacts, t4);
            AddValuesToElement(syncData, t3);

            return doc;
        }

        /// <summary>
        /// Sends one WriteTable call per entry: "i,key,value\r\n" to insert or "d,key\r\n" when the
        /// value is null, so key "Name" with value "Ann" becomes "i,Name,Ann\r\n". Returns false if
        /// the table cannot be resolved or at the first non-empty device reply; entries already
        /// written stay on the device.
        /// </summary>
        public static bool ApplyUpdates(Dictionary<string, string> dict, AldeFenBinary device, string tableName, int version)
        {
            var tableInfo = GetTable(device, tableName);
            if (tableInfo == null)
            {
                return false;
            }
            // GetTable has already matched the device's own version, so this check compares the
            // device table against the version the caller expects.
            if (tableInfo.Version != version)
            {
                var msg = "tableInfo.Version " + tableInfo.Version + " != version " + version;
                throw new Exception(msg);
            }
            foreach (var kv in dict)
            {
                var command = kv.Value != null ? "i," + kv.Key + "," + kv.Value + "\r\n" : "d," + kv.Key + "\r\n";
                var result = device.WriteTable(tableInfo.TableID, tableInfo.Version, command);
                if (!string.IsNullOrEmpty(result))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// With clearTable set, "d,*\r\n" is sent first to empty the table, then each entry goes
        /// out as "i,entry\r\n"; a failed clear stops before any insert.
        /// </summary>
        public static bool ApplyUpdates(List<string> list, AldeFenBinary device, string tableName, int version, bool clearTable)
        {
            var tableInfo = GetTable(device, tableName);
            if (tableInfo == null)
            {
                return false;
            }
            if (tableInfo.Version != version)
            {
                var msg = "tableInfo.Version " + tableInfo.Version + " != version " + version;
                throw new Exception(msg);
            }

            if (clearTable)
            {
                var clearCommand = "d,*\r\n";
                var clearResult = device.WriteTable(tableInfo.TableID, tableInfo.Version, clearCommand);
                if (!string.IsNullOrEmpty(clearResult))
                {
                    return false;
                }
            }

            foreach (var v in list)
            {
                var command = "i," + v + "\r\n";
                var result = device.WriteTable(tableInfo.TableID, tableInfo.Version, command);
                if (!string.IsNullOrEmpty(result))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every simple table is attempted even if an earlier one failed, because each result is
        /// kept separately and combined only at the end.
        /// </summary>
        public bool ApplyUpdates(AldeFenBinary device)
        {
            var settingsOk = ApplyUpdates(settings, device, "settings", settingsVersion);
            var configurationOk = ApplyUpdates(configuration, device, "configuration", configurationVersion);
            // Contacts are inserted without clearing, so entries already on the device are not
            // removed by this call.
            var contactsOk = ApplyUpdates(contacts, device, "contacts", contactsVersion, false);
            var syncDataOk = ApplyUpdates(syncData, device, "syncData", syncDataVersion);

            List<String> formsEntries = new List<string>();
            List<String> formFieldsEntries = new List<string>();

            foreach (var form in forms)
            {
                // A form row is the id followed by the quoted title, destination, prefix and
                // delimiter; form 3 titled Check with no destination or prefix and the default
                // delimiter gives 3,"Check","","",",".
                var formEntry = string.Format("{0},\"{1}\",\"{2}\",\"{3}\",\"{4}\"",
                    form.id, form.title, form.destination, form.prefix, form.delimiter);
                formsEntries.Add(formEntry);
                foreach (var field in form.fields)
                {
                    StringBuilder fieldValues = new StringBuilder();
                    foreach (var value in field.values)
                    {
                        if (fieldValues.Length > 0)
                        {
                            fieldValues.Append(",");
                        }
                        fieldValues.Append(value);
                    }
                    if (field.type == SEFormField.FormFieldType.TextField)
                    {
                        // This changes the field object itself, so the copy in forms keeps the
                        // length as maxValue after the call.
                        field.maxValue = field.length; //On device, a text field uses the max value to store the length
                    }
                    // Form 3 with field 2 gives (3 << 16) | 2 = 196610. Since the result is an
                    // Int32, a form id of 32768 or above gives a negative value.
                    var uniqueFieldId = field.GetUniqueId(form.id);
                    // Columns are unique id, form id, numeric type, required as 1 or 0, min, max,
                    // then quoted name, default and comma-joined values; a required number field 2
                    // of form 3 with range 0 to 10 named Qty gives 196610,3,1,1,0,10,"Qty","","".
                    var fieldEntry = string.Format("{0},{1},{2},{3},{4},{5},\"{6}\",\"{7}\",\"{8}\"",
                        uniqueFieldId, form.id, (int)field.type, field.required ? 1 : 0,
                        field.minValue, field.maxValue, field.name, field.defaultValue,
                        fieldValues.ToString());
                    formFieldsEntries.Add(fieldEntry);
                }
            }

            {
                // Forms and FormFields are cleared before insert, so on success the device holds
                // exactly the in-memory forms.
                var formsOk = ApplyUpdates(formsEntries, device, "Forms", formsVersion, true);
                // The && short-circuits, so FormFields is left untouched when the Forms write
                // failed.
                var fieldsOk = formsOk && ApplyUpdates(formFieldsEntries, device, "FormFields", fieldsVersion, true);
                return settingsOk && configurationOk && contactsOk && syncDataOk && formsOk && fieldsOk;
            }
        }

        /// <summary>
        /// Looks up by id alone, returning the first definition with that id whatever its version,
        /// or null.
        /// </summary>
        public static TableInfo GetTableInfo(byte tableID)
        {
            var match = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes.inReachSE.Tables.Where((TableInfo x) =>
                {
                    return x.TableID == tableID;
                }).FirstOrDefault();
            return match;
        }

        /// <summary>
        /// Several definitions can share a name with different versions. The first match's id is
        /// used to ask the device for its version, and only a definition with exactly that version
        /// is returned; every failure prints a message to the console and returns null.
        /// </summary>
        public static TableInfo GetTable(AldeFenBinary device, string name)
        {
            var matches = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes.inReachSE.Tables.Where((TableInfo x) =>
                {
                    return string.Compare(name, x.Name, true) == 0;
                }).ToArray();
            if (matches.Length == 0)
            {
                Console.WriteLine("Unknown table: " + name);
                return null;
            }

            var tblVersion = device.TableVersion(matches[0].TableID);
            if (!tblVersion.HasValue)
            {
                Console.WriteLine("Error obtaining database version for table " + matches[0].Name);
                return null;
            }
            var filtered = matches.Where((TableInfo x) =>
                {
                    return x.Version == tblVersion.Value;
                }).ToArray();
            // Zero matches, or two definitions with the same version, both fall through to the
            // unsupported-version message.
            if (filtered.Length == 1)
            {
                return filtered[0];
            }

            var versions = string.Join(",",
                matches.Select((TableInfo x) =>
                    {
                        return x.Version.ToString();
                    }));
            Console.WriteLine(string.Format("{0} version {1} is unsupported.{2}The following {0} versions are supported: {3}",
                                            matches[0].Name, tblVersion,
                                            Environment.NewLine,
                                            versions));
            return null;
        }
        #endregion

    }

    public class SEFormField
    {
        public ushort id;
        public string name;
        public enum FormFieldType
        {
            TextField = 0,
            NumberField = 1,
            PickListField = 2
        };
        public FormFieldType type;
        public bool required;
        public int length;
        public int minValue;
        public int maxValue;
        public List<string> values;
        public string defaultValue;
        public SEFormField()
        {
            values = new List<string>();
        }

        public Int32 GetUniqueId(ushort formId)
        {
            // The form id fills the upper 16 bits and the field id the lower 16, so the pair is
            // unique across all forms.
            return (formId << 16) | id;
        }

        /// <summary>
        /// Matching is case-sensitive; any other string, including "text" or null, falls back to
        /// TextField.
        /// </summary>
        public static FormFieldType FieldType(string s)
        {
            switch (s)
            {
                case "Text": return FormFieldType.TextField;
                case "Number": return FormFieldType.NumberField;
                case "PickList": return FormFieldType.PickListField;
            }
            return FormFieldType.TextField;
        }

    }

    public class SEForm
    {
        public ushort id;
        public string title;
        public string destination;
        public string prefix;
        /// <summary>
        /// Stays "," when the form element has no delimiter child.
        /// </summary>
        public string delimiter = ",";
        public List<SEFormField> fields;
        public SEForm()
        {
            fields = new List<SEFormField>();
        }
    }
}
