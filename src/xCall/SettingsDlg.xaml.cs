/*
 * Keeps the program's single Settings object in the static field S and a singleton WPF dialog that
 * edits it through data binding. Load builds the settings path, reads the XML file or falls back
 * to defaults, sets S as the dialog's DataContext and rebuilds the named-property rows. Save trims
 * the lists and writes S back to the same path. OK saves, while cancel and closing call Load
 * again, so edits not saved are replaced by the file's contents. The window is hidden and reused;
 * it closes only when _forceClose is set.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using Microsoft.Win32;

namespace xCall
{
  public partial class SettingsDlg : WindowTemplate
  {
    /// <summary>
    /// Load assigns a new object here each time, so any reference taken from an earlier Load keeps
    /// pointing at the old settings.
    /// </summary>
    public static Settings S;
    private static Settings _copyS;

    private static SettingsDlg   instance = null;
    private static string iniFilename;
    /// <summary>
    /// Set by Display or DisplaySync; DialogResult is touched only when true, because WPF throws if
    /// it is set on a window not shown with ShowDialog.
    /// </summary>
    private static bool isModal;
    private static bool isDirty = false;

    /// <summary>
    /// Returns the name at index S.Skin, for example 0 gives "Classic", 1 "WhiteGreen" and 2 the
    /// first file found in the skins folder; it returns null when S.Skin is not below the item
    /// count.
    /// </summary>
    public static string GetSkin()
    {
      int max = Instance.SkinList.Items.Count;
      if ( S.Skin < max )
      {
        return Instance.SkinList.Items[S.Skin] as string;
      }
      return null;
    }

// -------------------- ctor and load ------------------

    public static SettingsDlg Instance
    {
      // The first access runs the constructor, which reads S.LoginMethod, so S must be set before
      // this; Load assigns S before touching Instance.
      get
      {
        if ( instance == null )
          instance = new SettingsDlg();
        return instance;
      }
    }

    private App MyApp
    {
      get
      {
        return ( App )App.Current;
      }
    }

    private SettingsDlg()
    {
      InitializeComponent();
      string name;
      // Fills A to Z, then F1 to F12; the bound Hotkey is the chosen key name ("X", "F1").
      for ( int i = "A".ToCharArray()[ 0 ]; i <= "Z".ToCharArray()[ 0 ]; i++ )
      {
        name = Char.ConvertFromUtf32( i );
        Hotkey.Items.Add( name );
      }
      for ( int i = 1; i <= 12; i++ )
      {
        name = String.Format( "F{0}", i );
        Hotkey.Items.Add( name );
      }

      // A LoginMethod of 0 shows the Windows user name and any other value shows the machine name;
      // cbxLoginMethod_SelectionChanged repeats this on change.
      if ( S.LoginMethod == 0 )
        LoginName.Content = Environment.UserName;
      else
        LoginName.Content = Environment.MachineName;
      // The built-in skins fill indices 0 and 1, and skin files follow with ".xaml" removed, for
      // example "Dark.xaml" becomes "Dark".
      SkinList.Items.Add( "Classic" );
      SkinList.Items.Add( "WhiteGreen" );

      // The folder is looked up under the current directory, and any error while listing it is
      // swallowed, leaving only the built-in skins.
      if ( Directory.Exists( Environment.CurrentDirectory + "/skins" ) )
      {
        try
        {
          DirectoryInfo d = new DirectoryInfo( Environment.CurrentDirectory + "/skins" );
          FileInfo[] Files = d.GetFiles( "*.xaml" );
          foreach ( FileInfo file in Files )
          {
            SkinList.Items.Add( file.Name.Replace( ".xaml", "" ) );
          }
        }
        catch
        { }
      }

    }


    public static bool Load()
    {
      // A command-line settings name is appended to the application data xCall folder, so it names
      // a file inside that folder.
      iniFilename = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ) + "\\xCall\\";
      if ( String.IsNullOrEmpty( CommandLine.SettingsFile ) )
      {
        iniFilename += "xCall-Settings.xml";
      }
      else
      {
        iniFilename += CommandLine.SettingsFile;
      }
      // When the file is missing, defaults are used, no named-property rows are built and nothing
      // is written until Save.
      if ( File.Exists( iniFilename ) )
      {
        using ( TextReader reader = new StreamReader( iniFilename ) )
        {
          XmlSerializer deserializer = new XmlSerializer( typeof( Settings ) );
          try
          {
            S = ( Settings ) deserializer.Deserialize( reader );
            S.Init();
          }
          catch ( Exception e )
          {
            // A file that cannot be parsed is reported with its path and error, then replaced by
            // defaults, which the next Save writes over it.
            S = new Settings();
            MessageBox.Show( String.Format( "Einstellungsdatei {0} konnte nicht gelesen werden. {1}", iniFilename, e.Message ) );
            S.Init();
          }
          reader.Close();
          // Rebinding to the new S makes all bindings show the reloaded values instead of the
          // discarded ones.
          Instance.DataContext = S;
          // Rows from an earlier Load are dropped first; the grid's own are the two labels and
          // the add button in rows 0 and 1.
          Instance.PropGrid.Children.RemoveRange( 3, Instance.PropGrid.Children.Count - 3 );
          Instance.PropGrid.RowDefinitions.RemoveRange( 2, Instance.PropGrid.RowDefinitions.Count - 2 );
          // The add button returns to row 1 before the rows are rebuilt; each AddNamedProperty
          // call then moves it below the new row.
          Grid.SetRow( Instance.btnAddNamedProperty, 1 );
          for ( int i = 0; i < S.NamedProperties.Count; i++ )
          {
            Instance.AddNamedProperty( i );
          }
        }
        foreach ( DialogNote.NoteData note in S.Notes )
        {
          Log.W( "Loading note: {0} {1} {2}", note.LastEntry.Number, note.Top, note.Left );
        }
        return true;
      }
      else
      {
        S = new Settings();
        S.Init();
        Instance.DataContext = S;
        return true;
      }
    }

    /// <summary>
    /// Trimming removes from the end, so the first 100 journal and first 20 redial entries are
    /// kept; with 105 journal entries, entries 100 to 104 are dropped.
    /// </summary>
    public static bool Save()
    {
      while ( S.Journal.Count > 100 )
      {
        S.Journal.RemoveAt( S.Journal.Count - 1 );
      }
      while ( S.Redial.Count > 20 )
      {
        S.Redial.RemoveAt( S.Redial.Count - 1 );
      }
      bool hasCharge = false;
      int count = 0;
      foreach ( JournalEntry je in S.Journal )
      {
        if ( je.Inbound )
        {
          count++;
          if ( ! String.IsNullOrEmpty( je.Charge ) )
            hasCharge = true;
        }
      }
      // With six inbound entries that all have an empty Charge, JournalHeader4 becomes 0; with
      // five or fewer inbound entries it is left as is.
      if ( ! hasCharge && count > 5 )
      {
        S.JournalHeader4 = 0;
      }
      foreach ( DialogNote.NoteData note in S.Notes )
      {
        Log.W( "Saving note: {0} {1} {2}", note.LastEntry.Number, note.Top, note.Left );
      }
      string path = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ) + "\\xCall";
      // StreamWriter does not create missing folders, so the folder is made first; iniFilename
      // comes from the last Load, which must have run.
      if ( !Directory.Exists( path ) )
        Directory.CreateDirectory( path );
      XmlSerializer serializer = new XmlSerializer( typeof( Settings ) );
      using ( TextWriter writer = new StreamWriter( iniFilename ) )
      {
        serializer.Serialize( writer, S );
      }
      Log.W( "Settigs saved to {0}", iniFilename );
      FileInfo fi = new FileInfo( iniFilename );
      Log.W( "Size is now: {0}", fi.Length );
      return true;
    }

    public static void Display()
    {
      isModal = false;
      Instance.Topmost = true;
      Instance.ShowActivated = true;
      _copyS = S;
      Instance.Show();
    }

    /// <summary>
    /// Returns the ShowDialog result, which the OK and cancel handlers set to true or false.
    /// </summary>
    public static bool? DisplaySync()
    {
      isModal = true;
      _copyS = S;
      return Instance.ShowDialog();
    }

    /// <summary>
    /// License flags are reapplied on every activation, so a changed flag takes effect the next
    /// time the window is activated.
    /// </summary>
    private void Window_Activated( object sender, EventArgs e )
    {
      StarterExpander.Visibility = ( S.StarterLicensed ) ? Visibility.Visible : Visibility.Collapsed;
      OutlookExpander.Visibility = ( S.OutlookLicensed ) ? Visibility.Visible : Visibility.Collapsed;
      ExcelExpander.Visibility = ( S.ExcelLicensed ) ? Visibility.Visible : Visibility.Collapsed;
      BIDisplayMode.IsEnabled = ( S.QueueLicensed );
    }

    /// <summary>
    /// Keeps one section open: every other Expander placed directly in LayoutRoot is collapsed.
    /// </summary>
    private void Expander_Expanded( object sender, RoutedEventArgs e )
    {
      foreach ( UIElement child in LayoutRoot.Children )
      {
        Expander obj = child as Expander;
        if ( ( obj != null ) && ( obj != sender ) )
          obj.IsExpanded = false;
      }
    }

// -------------------- UI ------------------

    private void btnCancel_Click( object sender, RoutedEventArgs e )
    {
      if ( isModal )
        DialogResult = false;
      // Rereads the file, which replaces S and drops the edits made in the dialog.
      Load();
      Hide();
      isDirty = false;
    }

    private void btnOK_Click( object sender, RoutedEventArgs e )
    {
      if ( isModal )
        DialogResult = true;
      Hide();
      if ( isDirty )
      {
      }
      isDirty = false;
      // The logged-in-only option is shown only for name mode 0, so in any other mode it is
      // cleared before saving.
      if ( cbxShowLoggedinOnly.IsChecked == true && cbBINameMode.SelectedIndex != 0 )
      {
        S.BIShowLoggedinOnly = false;
        cbxShowLoggedinOnly.IsChecked = false;
      }
      Save();
    }

    private void Changed( object sender, TextChangedEventArgs e )
    {
      isDirty = true;
    }

// -------------------- named properties ---------

    private void AddNamedProperty( int idx )
    {
      RowDefinition row = new RowDefinition();
      row.Height = new GridLength( 1, GridUnitType.Auto );
      PropGrid.RowDefinitions.Add( row );
      TextBox tb = new TextBox();
      tb.Name = "PropName" + idx;
      tb.Text = "Bezeichnung";
      string path = String.Format( "NamedProperties[{0}].Key", idx );
      Binding bnd = new Binding( path );
      tb.SetBinding( TextBox.TextProperty, bnd );
      PropGrid.Children.Add( tb );
      Grid.SetColumn( tb, 0 );
      Grid.SetRow( tb, idx + 1 );

      TextBox tb2 = new TextBox();
      tb2.Name = "PropVal" + idx;
      tb2.Text = "Wert";
      path = String.Format( "NamedProperties[{0}].Value", idx );
      bnd = new Binding( path );
      tb2.SetBinding( TextBox.TextProperty, bnd );
      PropGrid.Children.Add( tb2 );
      Grid.SetColumn( tb2, 1 );
      Grid.SetRow( tb2, idx + 1 );
      Grid.SetRow( btnAddNamedProperty, idx + 2 );
    }

    private void btnAddNamedProperty_Click( object sender, RoutedEventArgs e )
    {
      S.NamedProperties.Add( new NamedProperty( "Bezeichnung", "Wert" ) );
      // The new entry's index is Count-1, so its row binds to the entry just added.
      AddNamedProperty( S.NamedProperties.Count - 1 );
    }

    private void cbxLoginMethod_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
      if ( S.LoginMethod == 0 )
        LoginName.Content = Environment.UserName;
      else
        LoginName.Content = Environment.MachineName;
    }

    // -------------------------------------------------------------

    private string BrowseFilename()
    {
      OpenFileDialog fdlg = new OpenFileDialog();
      fdlg.DefaultExt = ".xls";
      fdlg.InitialDirectory = "C:\\";
      fdlg.Filter = "Excel documents (.xls)|*.xls";
      if ( fdlg.ShowDialog() == true )
      {
        return fdlg.FileName;
      }
      else
      {
        return String.Empty;
      }
    }

    private void btnBrowsePhonebook_Click( object sender, RoutedEventArgs e )
    {
      S.ExcelPhonebook = BrowseFilename();
      txtExcelPhonebook.Text = S.ExcelPhonebook;
    }

    private void btnBrowseJournal_Click( object sender, RoutedEventArgs e )
    {
      S.ExcelJournal = BrowseFilename();
      txtExcelJournal.Text = S.ExcelJournal;
    }

    private void btnBrowseKST_Click( object sender, RoutedEventArgs e )
    {
      S.ExcelKST = BrowseFilename();
      txtExcelKST.Text = S.ExcelKST;
    }
    
    private void BIDisplayMode_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
      // BI can be null, so display mode changes apply only when it exists.
      if ( MyApp.BI != null )
        MyApp.BI.SetDisplayMode();
    }

    private void BINameMode_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
      bool showIt = ( cbBINameMode.SelectedIndex == 0 );
      lblShowLoggedinOnly.Visibility = ( showIt ) ? Visibility.Visible : Visibility.Collapsed;
      cbxShowLoggedinOnly.Visibility = ( showIt ) ? Visibility.Visible : Visibility.Collapsed;
      if ( MyApp.BI != null )
        MyApp.BI.Refresh();
    }

    private void SkinList_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
      // Selection changes made while the list is first built are ignored, so CreateWindows runs
      // only on later changes.
      if ( ! SkinList.IsLoaded )
        return;
      MyApp.CreateWindows();
    }

    protected override void WindowTemplate_Closing( object sender, System.ComponentModel.CancelEventArgs e )
    {
      // The singleton is hidden and reused instead of being closed; only _forceClose lets the
      // window really close. Pending edits are discarded the same way as in cancel, except when
      // OK set DialogResult to true: btnOK_Click then hides and saves them.
      if ( !_forceClose )
      {
        e.Cancel = true;
        if ( isModal && DialogResult == true )
          return;
        if ( isModal )
          DialogResult = false;
        Load();
        Hide();
        isDirty = false;
      }
    }

    private void Window_Closing( object sender, System.ComponentModel.CancelEventArgs e )
    {
      // Hides the window on this closing event as well, keeping the singleton for reuse.
      this.Hide();
    }
  }
}
