/*
 * Holds the program's user settings in one object that carries the defaults, the persisted values
 * and some runtime-only flags. The constructor sets the scalar defaults, and Init then fills the
 * speed-dial array and the group list if they are still missing. The Xml attributes control how
 * the object is written to XML: members marked XmlIgnore, such as the license flags, are not
 * written and must be set again at runtime. Only BIPinned and BIDisplayMode raise PropertyChanged.
 * GetNamedProperty looks up free-form key/value overrides, falls back to a few built-in defaults,
 * and has typed overloads that all route through the string version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Web;

namespace xCall
{
    /// <summary>
    /// A named group for the BI list. At most one of the three flags is set on each group that Init
    /// creates.
    /// </summary>
    public class GroupDef
    {
        public bool IsFav { get; set; }
        public bool IsPool { get; set; }
        public bool IsPlus { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A public field rather than a property, but the XML serializer still writes it because it
        /// is public.
        /// </summary>
        public List<string> Members = new List<string>();

        public void AddMember(string mem)
        {
        }
    }

    public class Settings : INotifyPropertyChanged
    {
        #region Properties

        private List<GroupDef> _biGroupDefs = null;
        private SDSetting[] _buttons = null;
        private List<NamedProperty> _namedProperties = new List<NamedProperty>();
        private List<String> _redial = new List<string>();
        private List<DialogNote.NoteData> _notes = new List<DialogNote.NoteData>();
        private ObservableCollection<JournalEntry> _journal = new ObservableCollection<JournalEntry>();
        [XmlIgnore]
        private Dictionary<string, Contact.OriginEnum> _contactOrigins = new Dictionary<string, Contact.OriginEnum>();

        #endregion

        #region Initialization

        /// <summary>
        /// Sets defaults only. The list-based data is finished later by Init, so the constructor
        /// leaves _buttons null for Init to detect.
        /// </summary>
        public Settings()
        {
            // Default settings
            Server = "localhost";
            // Stored as an int so it serializes as a number. WindowsLogin casts to 0 and
            // ComputerName to 1.
            LoginMethod = (int) LoginMethods.WindowsLogin;

            Skin = 1;
            Hotkey2 = 2; // ctrl+shift
            Hotkey = "X";
            HotkeyBehaviour = 2;
            MaxLenInt = 5;
            CallNote = true;
            Muting = false;
            BarTop = 34;
            BarLeft = 0;

            BIVisible = true;
            BIHeight = 313;
            BIWidth = 189;
            BILeft = 331;
            BITop = 24;
            JournalVisible = true;
            JournalHeight = 203;
            JournalWidth = 514;
            JournalLeft = 11;
            JournalTop = 340;
            JournalHeader0 = 125;
            JournalHeader1 = 105;
            JournalHeader2 = 140;
            JournalHeader3 = 70;
            JournalHeader4 = 50;
            BIPinned = false;
            ChatVisible = false;
            ChatHeight = 203;
            ChatWidth = 514;
            ChatLeft = 11;
            ChatTop = 531;
            AccessToAbsences = false;

            OutlookEnabled = true;
            _buttons = null;
            StarterEnabled = true;
            StarterUseBrowser = true;
            StarterParameter = "http://tel.search.ch/?was=CANONICAL";
        }

        /// <summary>
        /// Run this after construction or loading. It only creates what is still missing, so any
        /// stored buttons or groups are kept.
        /// </summary>
        public void Init()
        {
            // Only a null array is replaced. A stored array of any length is kept as it is, so its
            // length is not always 12.
            if (_buttons == null)
            {
                _buttons = new SDSetting[12];
                for (int i = 0; i < 12; i++)
                    _buttons[i] = new SDSetting();
            }

            // An empty list counts as missing too, so a saved file with no groups gets the three
            // default groups again.
            if (_biGroupDefs == null || _biGroupDefs.Count == 0)
            {
                _biGroupDefs = new List<GroupDef>();
                GroupDef group = new GroupDef();
                group.Name = Strings.Favs;
                group.IsFav = true;
                // This adds through the BIGroups property, which returns the _biGroupDefs list
                // created just above.
                BIGroups.Add(group);

                group = new GroupDef();
                group.Name = Strings.Pool;
                group.IsPool = true;
                BIGroups.Add(group);

                group = new GroupDef();
                group.IsPlus = true;
                // The plus group gets a literal "+" name instead of a localized string.
                group.Name = "+";
                BIGroups.Add(group);
            }
        }

        #endregion

        #region Property Change Notification

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the event into no local first means a handler removed between the null check and
        /// the call could cause a null call. Only the two setters below call this method.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Server Settings

        public string Server { get; set; }

        public  enum LoginMethods { WindowsLogin, ComputerName }
        public int LoginMethod { get; set; }

        #endregion

        #region Options

        public int Skin { get; set; }
        /// <summary>
        /// The constructor default of 1 makes this false until the skin is set to 0.
        /// </summary>
        public bool UsesClassicSkin()
        {
            return Skin == 0;
        }
        public int Hotkey2 { get; set; }
        public string Hotkey { get; set; }
        public string Anwesenheitsmakro { get; set; }
        public string Abwesenheitsmakro { get; set; }
        public int MaxLenInt { get; set; }
        public bool CallNote { get; set; }
        public bool Muting { get; set; }
        public string Labels { get; set; }
        public bool CallReminders { get; set; }
        public int PopupBehaviour { get; set; }
        public int CFBehaviour { get; set; }
        public int HotkeyBehaviour { get; set; }

        #endregion

        #region Window Positions

        public bool BIVisible { get; set; }
        public int BIWidth  { get; set; }
        public int BIHeight { get; set; }
        public int BITop { get; set; }
        public int BILeft { get; set; }
        private bool _biPinned = false;
        /// <summary>
        /// Unlike the auto-properties around it, this raises PropertyChanged so bound views can
        /// react to pinning.
        /// </summary>
        public bool BIPinned {
            get { return _biPinned; }
            set
            {
                _biPinned = value;
                NotifyPropertyChanged("BIPinned");
            }
        }

        private int _biDisplayMode = 0;
        public int BIDisplayMode
        {
            get { return _biDisplayMode; }
            set
            {
                _biDisplayMode = value;
                NotifyPropertyChanged("BIDisplayMode");
            }
        }

        public int BINameMode { get; set; }
        public bool BIShowLoggedinOnly { get; set; }

        [XmlArrayItem("Group")]
        [XmlArray("BIGroups")]
        public List<GroupDef> BIGroups
        {
            get { return _biGroupDefs; }
            set { _biGroupDefs = value; }
        }

        public bool JournalVisible { get; set; }
        public int JournalWidth { get; set; }
        public int JournalHeight { get; set; }
        public int JournalTop { get; set; }
        public int JournalLeft { get; set; }
        public int JournalHeader0 { get; set; }
        public int JournalHeader1 { get; set; }
        public int JournalHeader2 { get; set; }
        public int JournalHeader3 { get; set; }
        public int JournalHeader4 { get; set; }
        public int BarTop { get; set; }
        public int BarLeft { get; set; }

        public bool ChatVisible { get; set; }
        public int ChatWidth { get; set; }
        public int ChatHeight { get; set; }
        public int ChatTop { get; set; }
        public int ChatLeft { get; set; }

        #endregion

        #region Connectors

        #region Outlook

        public bool OutlookEnabled { get; set; }

        /// <summary>
        /// Computed and ignored by XML. It is true only when Outlook is both enabled in the
        /// persisted option and licensed by the runtime flag.
        /// </summary>
        [XmlIgnore]
        public bool OutlookAvailable { get { return OutlookEnabled && OutlookLicensed; } }

        [XmlIgnore]
        public bool OutlookLicensed { get; set; }

        public int OutlookShowContact { get; set; }
        public bool OutlookStandardFolderOnly { get; set; }
        public bool OutlookUseCalendar { get; set; }
        [XmlIgnore]
        public string OutlookFilename { get; set; }

        #endregion

        #region Excel

        [XmlIgnore]
        public bool ExcelLicensed { get; set; }
        public string ExcelPhonebook { get; set; }
        public string ExcelJournal { get; set; }
        public string ExcelKST { get; set; }
        /// <summary>
        /// Each of these three checks needs a runtime license and a non-empty stored name. A null
        /// name and an empty name both count as unavailable.
        /// </summary>
        public bool ExcelPhonebookAvailable()
        {
            return this.ExcelLicensed && !String.IsNullOrEmpty(this.ExcelPhonebook);
        }
        public bool ExcelJournalAvailable()
        {
            return this.ExcelLicensed && !String.IsNullOrEmpty(this.ExcelJournal);
        }
        public bool ExcelKSTAvailable()
        {
            return this.ExcelLicensed && !String.IsNullOrEmpty(this.ExcelKST);
        }

        #endregion

        #region xCT

        /// <summary>
        /// This follows the same rule as OutlookAvailable: the persisted enable flag AND the
        /// runtime license.
        /// </summary>
        [XmlIgnore]
        public bool StarterAvailable { get { return StarterEnabled && StarterLicensed; } }

        [XmlIgnore]
        public bool StarterLicensed { get; set; }

        public bool StarterEnabled { get; set; }
        public int StarterStartState { get; set; }
        public bool StarterUseBrowser { get; set; }
        public string StarterProgram { get; set; }
        public string StarterParameter { get; set; }

        public bool StarterIfKnown { get; set; }

        public bool AutoAgent { get; set; }
        public string LastAgentID { get; set; }

        #endregion

        #endregion

        #region Licenses

        /// <summary>
        /// These flags are set for each session and are not persisted, so after loading they keep
        /// their default value false until they are assigned.
        /// </summary>
        [XmlIgnore]
        public bool TwixtelLicensed { get; set; }
        [XmlIgnore]
        public bool QueueLicensed { get; set; }
        [XmlIgnore]
        public bool AbsencesLicensed { get; set; }
        [XmlIgnore]
        public bool ODBCLicensed { get; set; }
        [XmlIgnore]
        public string ODBCFilename { get; set; }
        [XmlIgnore]
        public string WebServer { get; set; }
        [XmlIgnore]
        public bool AccessToAbsences { get; set; }

        #endregion

        #region Data

        [XmlArrayItem("Number")]
        [XmlArray("Buttons")]
        public SDSetting[] Buttons
        {
            get
            {
                return _buttons;
            }
            set
            {
                _buttons = value;
            }
        }

        [XmlArrayItem("NamedProperty")]
        [XmlArray("NamedProperties")]
        public List<NamedProperty> NamedProperties
        {
            get { return _namedProperties; }
            set { _namedProperties = value; }
        }

        [XmlArray("Redial")]
        [XmlArrayItem("Number")]
        public List<string> Redial
        {
            get { return _redial; }
            set { _redial = value; }
        }

        [XmlArray("Notes")]
        [XmlArrayItem("Note")]
        public List<DialogNote.NoteData> Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        [XmlArrayItem("JournalEntry")]
        [XmlArray("Journal")]
        public ObservableCollection<JournalEntry> Journal
        {
            get { return _journal; }
            set { _journal = value; }
        }

        #endregion

        #region Non-Data
        
        /// <summary>
        /// A runtime-only lookup with a private setter. Its contents are never persisted and start
        /// empty in each new instance.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, Contact.OriginEnum> ContactOrigins {
            get { return _contactOrigins; }
            private set
            {
                _contactOrigins = value;
            }
       }

        /// <summary>
        /// The name must not be null, because ToLower is called on it. It returns true with the
        /// matched value, or false with an empty string.
        /// </summary>
        public bool GetNamedProperty(string name, out string val)
        {
            string lowName = name.ToLower();
            // find overriding value in settings
            foreach (NamedProperty np in this.NamedProperties)
            {
                // The compare ignores case, so a key stored as "AutoMinimize" matches. The first
                // matching entry in the list wins when keys repeat.
                if (String.Compare(lowName, np.Key, true) == 0)
                {
                    val = np.Value;
                    return true;
                }
            }

            // use built-in defaults
            switch(lowName)
            {
                case "autominimize":
                    val = "true";
                    return true;
                case "cfdefault":
                    val = "80,138,6";
                    return true;
                case "numberimportance":
                    val = "1,2,3,4,5";
                    return true;
                case "separatorchar":
                    val = ",";
                    return true;
            }

            val = "";
            return false;
        }

        /// <summary>
        /// Only "1" or "true", in any case, count as true. "yes", "0" or a missing name give false.
        /// The default "autominimize" gives true.
        /// </summary>
        public bool GetNamedProperty(string name)
        {
            string val;
            if (this.GetNamedProperty(name, out val))
                return (val == "1" || val.ToLower() == "true");

            return false;
        }

        /// <summary>
        /// On a miss val is 0 and the result is false, so a miss and a stored 0 are told apart only
        /// by the return value.
        /// </summary>
        public bool GetNamedProperty(string name, out int val)
        {
            string str;
            if (this.GetNamedProperty(name, out str))
            {
                // The value must parse as an int. Otherwise Parse throws instead of returning
                // false.
                val = int.Parse(str);
                return true;
            }
            val = 0;
            return false;
        }

        /// <summary>
        /// This splits on commas only, whatever "separatorchar" holds. With no override,
        /// "cfdefault" gives {"80","138","6"}. A stored empty value gives a one-element array
        /// holding "".
        /// </summary>
        public bool GetNamedProperty(string name, out string[] list)
        {
            string str;
            if (this.GetNamedProperty(name, out str))
            {
                list = str.Split(new char[] { ',' });
                return true;
            }
            // On a miss list is null, not an empty array, so callers must check the return value
            // before they use it.
            list = null;
            return false;
        }

        #endregion
        }
}
