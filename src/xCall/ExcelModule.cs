/*
 * Moves call journal entries, contacts and cost centres between the application and Excel
 * workbooks through Office interop. Each public method first checks an availability flag on
 * SettingsDlg.S. It then starts its own hidden Excel instance, opens the configured workbook and
 * works on the first worksheet. In a finally block it closes the workbook, quits Excel and
 * releases the COM objects. Writes go to row 3, and reads walk downward through ReadRows, which
 * hands each row's cell texts to a callback until it finds an empty row.
 */
using System.Threading;
using Microsoft.Office.Interop.Excel;

namespace xCall
{
    class ExcelModule
    {
        public static bool AddJournal(JournalEntry entry)
        {
            if( !SettingsDlg.S.ExcelJournalAvailable()) return true;        //true since we didnt record the entry but we want to leave anyhow
            // At most three attempts: the loop condition decrements before testing, so runs happen
            // with tries at 3, 2 and 1. Only a read-only open leaves res false and repeats; an
            // exception from Excel leaves the loop after the finally block.
            int tries = 3;
            bool res = false;
            do 
            {
            object misValue = System.Reflection.Missing.Value;
            var app = new Microsoft.Office.Interop.Excel.ApplicationClass();
            var wbs = app.Workbooks;
            Workbook wb = null;
            var readOnly = false;
            try
            {
                wb = wbs.Open(SettingsDlg.S.ExcelJournal, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue);
            
                // A read-only open writes nothing and leaves res false, which drives the retry
                // below.
                readOnly = wb.ReadOnly;
                if (!readOnly)
                    {
                        var ws = wb.Worksheets;
                        var worksheet = (Microsoft.Office.Interop.Excel.Worksheet)ws.get_Item(1);
                        string direction = entry.Inbound ? "ankommend" : "abgehend";
                        string answered;
                        // AnswerMode values 0, 1 and 2 map to the German labels; any other value
                        // is written as "na".
                        switch(entry.AnswerMode)
                        {
                            case 0: answered = "unbeantwortet";break;
                            case 1: answered = "beantwortet";break;
                            case 2: answered = "beantwortet im Team";break;
                            default: answered = "na";break;
                        }
                    
                    //pack the strings to create handy ones
                        string fdate, ftime, duration;
                        var d = entry.Time;
                        // D2 and D4 pad with zeros: day 5 and month 3 give "05." and "03.", and 9
                        // hours 5 minutes give "09:05".
                        fdate = string.Format("{0:D2}.{1:D2}.{2:D4}", d.Day, d.Month, d.Year);
                        ftime = string.Format("{0:D2}:{1:D2}", d.Hour, d.Minute);
                        // Only the Hours, Minutes and Seconds components are used, so 1 h 5 min 9
                        // s becomes "01:05:09".
                        duration = string.Format("{0:D2}:{1:D2}:{2:D2}", entry.Duration.Hours, entry.Duration.Minutes, entry.Duration.Seconds);

                        Microsoft.Office.Interop.Excel.Range range;
                        // Cells A3 to I3 receive the entry in column order, direction first and
                        // answered-by last.
                        range = worksheet.get_Range("A3", "A3");
                        range.set_Value(misValue, direction);
                        range = worksheet.get_Range("B3", "B3");
                        range.set_Value(misValue, answered);
                        range = worksheet.get_Range("C3", "C3");
                        range.set_Value(misValue, fdate);
                        range = worksheet.get_Range("D3", "D3");
                        range.set_Value(misValue, ftime);
                        range = worksheet.get_Range("E3", "E3");
                        range.set_Value(misValue, entry.Number);
                        range = worksheet.get_Range("F3", "F3");
                        range.set_Value(misValue, entry.Name);
                        range = worksheet.get_Range("G3", "G3");
                        range.set_Value(misValue, duration);
                        range = worksheet.get_Range("H3", "H3");
                        range.set_Value(misValue, entry.Charge);
                        range = worksheet.get_Range("I3", "I3");
                        range.set_Value(misValue, entry.AnsweredBy);

                        // Inserting a whole row at row 3 after the values are written pushes the
                        // just-written entry down to row 4 and leaves row 3 empty for the next
                        // call, so the newest entry sits at the top.
                        range = worksheet.get_Range("A3", "M3");
                        Microsoft.Office.Interop.Excel.Range entireRow = range.EntireRow;
                        entireRow.Insert(misValue, misValue);

                        // Save runs before res is set, so a failing save throws out of the method
                        // instead of counting as success.
                        wb.Save();
                        res = true;
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(range);
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(entireRow);
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(worksheet);
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(ws);

                    }
            }
            finally
            {
                // Close and Quit run on every attempt, also when Excel throws, so each retry starts a
                // fresh Excel instance and none is left running. Unsaved changes are dropped.
                if (wb != null) wb.Close(false, misValue, misValue);
                ReleaseCom(wb);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(wbs);
                app.Quit();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app);
            }

                if (readOnly)           // may have to be repeated until the file is free
                {
                    Thread.Sleep(100);
                }
            } while ((!res) && ((--tries) > 0));
            // True when an entry was saved or when no journal is configured; false after three
            // read-only opens.
            return res;
        }

        public static void StoreContact(Contact contact)
        {
            // Returns silently when no phonebook is configured. Unlike AddJournal there is no
            // retry, so a read-only workbook means the contact is not stored.
            if (!SettingsDlg.S.ExcelPhonebookAvailable()) return;
            object misValue = System.Reflection.Missing.Value;
            var app = new Microsoft.Office.Interop.Excel.ApplicationClass();
            var wbs = app.Workbooks;
            Workbook wb = null;
            try
            {
                wb = wbs.Open(SettingsDlg.S.ExcelPhonebook, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue);
                var readOnly = wb.ReadOnly;
                if (!readOnly)
                {
                    var ws = wb.Worksheets;
                    var worksheet = (Microsoft.Office.Interop.Excel.Worksheet)ws.get_Item(1);

                    Microsoft.Office.Interop.Excel.Range range;
                    // Here the blank row is inserted first and the contact is then written into
                    // the new row 3, shifting older contacts down; column A is left empty.
                    range = worksheet.get_Range("A3", "M3");
                    Microsoft.Office.Interop.Excel.Range entireRow;
                    entireRow = range.EntireRow;
                    entireRow.Insert(misValue, misValue);

                    range = worksheet.get_Range("B3", "B3");
                    range.set_Value(misValue, contact.FirstName);
                    range = worksheet.get_Range("C3", "C3");
                    range.set_Value(misValue, contact.SecondName);
                    range = worksheet.get_Range("D3", "D3");
                    range.set_Value(misValue, contact.Company);
                    range = worksheet.get_Range("E3", "E3");
                    range.set_Value(misValue, contact.TelHome);
                    range = worksheet.get_Range("F3", "F3");
                    range.set_Value(misValue, contact.TelMobile);
                    range = worksheet.get_Range("G3", "G3");
                    range.set_Value(misValue, contact.TelBusiness);
                    range = worksheet.get_Range("H3", "H3");
                    range.set_Value(misValue, contact.TelHome2);
                    range = worksheet.get_Range("I3", "I3");
                    range.set_Value(misValue, contact.TelBusiness2);

                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(range);
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(entireRow);
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(worksheet);
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(ws);
                    wb.Save();
                }
            }
            finally
            {
                // Quit also when Excel throws, so no hidden Excel is left running with the file open.
                if (wb != null) wb.Close(false, misValue, misValue);
                ReleaseCom(wb);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(wbs);
                app.Quit();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app);
            }
        }

        /// <summary>
        /// Reads the phonebook into the contact store: rows from 3 down, columns as StoreContact
        /// writes them, until an empty row.
        /// </summary>
        public static void ReadTelephoneBook()
        {
            if (!SettingsDlg.S.ExcelPhonebookAvailable()) return;
            ReadTelephoneBook(SettingsDlg.S.ExcelPhonebook);
        }

        internal static void ReadTelephoneBook(string file)
        {
            // Reads columns A to I (nine cells). cells[0] from column A is not used, matching
            // StoreContact, which writes from column B.
            ReadRows(file, 3, 9, cells =>
            {
                Contact c = new Contact();
                c.FirstName = cells[1];
                c.SecondName = cells[2];
                c.Company = cells[3];
                c.TelHome = cells[4];
                c.TelMobile = cells[5];
                c.TelBusiness = cells[6];
                c.TelHome2 = cells[7];
                c.TelBusiness2 = cells[8];
                c.Origin = Contact.OriginEnum.Excel;
                Contact.AddContact(c, true);
            });
        }

        /// <summary>
        /// Reads the cost centres: rows from 1 down, column A number, column B name. A header row
        /// has no valid number and drops out in Kostenstelle.
        /// </summary>
        public static void ReadKostenstelle()
        {
            if (!SettingsDlg.S.ExcelKSTAvailable()) return;
            ReadKostenstelle(SettingsDlg.S.ExcelKST);
        }

        internal static void ReadKostenstelle(string file)
        {
            // read again on every settings message: keep only the "-" entry
            Kostenstelle.List.RemoveRange(1, Kostenstelle.List.Count - 1);
            // Column B becomes the first constructor argument and column A the second; the created
            // object is not kept here.
            ReadRows(file, 1, 2, cells => new Kostenstelle(cells[1], cells[0]));
        }

        /// <summary>
        /// Hands the first sheet's rows from firstRow down, as the texts of the first columns
        /// (A...), to useRow until a row is empty. A file that does not exist is skipped.
        /// </summary>
        static void ReadRows(string file, int firstRow, int columns, System.Action<string[]> useRow)
        {
            // A missing file is only logged as a warning, so callers get no error and no rows are
            // read.
            if (!System.IO.File.Exists(file))
            {
                Log.W("Excel file {0} not found", file);
                return;
            }
            object misValue = System.Reflection.Missing.Value;
            var app = new Microsoft.Office.Interop.Excel.ApplicationClass();
            var wbs = app.Workbooks;
            Workbook wb = null;
            try
            {
                wb = wbs.Open(file, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue);
                var ws = wb.Worksheets;
                var worksheet = (Microsoft.Office.Interop.Excel.Worksheet)ws.get_Item(1);
                // The loop has no upper bound and ends only at the first row whose cells are all
                // empty text, so rows after a fully empty row are not read.
                for (int row = firstRow; ; row++)
                {
                    string[] cells = new string[columns];
                    bool empty = true;
                    for (int i = 0; i < columns; i++)
                    {
                        // Builds the address from 'A' + i and the row number; for example, i = 2
                        // and row 3 give "C3". With 9 or 2 columns the names stay single letters.
                        string cell = (char)('A' + i) + row.ToString();
                        Microsoft.Office.Interop.Excel.Range range = worksheet.get_Range(cell, cell);
                        object value = range.get_Value(misValue);
                        // A null value, as from an empty cell, becomes an empty string, so the
                        // callback never receives null.
                        cells[i] = value == null ? "" : value.ToString();
                        if (cells[i].Length > 0) empty = false;
                        // Each cell range is released at once, since the loop creates one range
                        // per cell.
                        ReleaseCom(range);
                    }
                    if (empty) break;
                    useRow(cells);
                }
                ReleaseCom(worksheet);
                ReleaseCom(ws);
            }
            finally
            {
                // Quit also when Excel throws, so no hidden Excel is left running with the file open.
                if (wb != null) wb.Close(misValue, misValue, misValue);
                ReleaseCom(wb);
                ReleaseCom(wbs);
                app.Quit();
                ReleaseCom(app);
            }
        }

        static void ReleaseCom(object o)
        {
            // FinalReleaseComObject throws on null or on a non-COM object, so both are filtered
            // out; this lets the finally blocks pass a wb that never opened.
            if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o);
        }
    }
}
