/*
 * Holds a fixed table that maps each telephony state name to up to four feature slots, a default
 * button name and four integration flags. FeatureNames turns a FeatureEnum value into display text
 * by using the enum's number as an index. The Features table holds Behaviour rows that share this
 * layout.
 */
namespace xCall
{
    public class Behaviour
    {
        /// <summary>
        /// None is 0 and the others count up from it, so MakeCall is 1, Drop is 2 and so on up to
        /// Excel at 15. That gives sixteen values, and FeatureNames must keep one entry for each of
        /// them in the same order.
        /// </summary>
        public enum FeatureEnum
        {
            None = 0, MakeCall, Drop, Transfer, CancelTX, Conference, EndCW,
            Answer, AnswerCW, SwapCalls, Hold, UnHold, Outlook, Starter, Twixtel, Excel
        }

        /// <summary>
        /// Indexed by (int)FeatureEnum. For example, Drop is 2 and maps to Strings.Feature3, and
        /// None maps to the empty string. Adding an enum member without adding an entry at the
        /// matching position shifts or breaks this lookup.
        /// </summary>
        static public string[] FeatureNames = { "", Strings.Feature1, Strings.Feature3, Strings.Feature5, Strings.Feature7, Strings.Feature8,
                    Strings.Feature9, Strings.Feature10, Strings.Feature11, Strings.Feature12, Strings.Feature13, Strings.Feature14, Strings.Feature15,
                    Strings.Feature16, Strings.Feature17, Strings.Feature18 
                };

        /// <summary>
        /// Set only by the constructor, so a row's state name is fixed once the table is built.
        /// </summary>
        public string StateName { get; private set; }
        public string DefaultButton { get; set; }

        /// <summary>
        /// The feature slots have public setters. Changing a slot on an entry of the static
        /// Features table therefore changes it for all code that reads that entry.
        /// </summary>
        public FeatureEnum Feature1 { get; set; }
        public FeatureEnum Feature2 { get; set; }
        public FeatureEnum Feature3 { get; set; }
        public FeatureEnum Feature4 { get; set; }
        /// <summary>
        /// The four Use flags can be set only through the constructor, unlike the feature slots.
        /// </summary>
        public bool UseOutlook { get; private set; }
        public bool UseTwix { get; private set; }
        public bool UseStarter { get; private set; }
        public bool UseExcel { get; private set; }

        /// <summary>
        /// The boolean arguments come in the order outlook, twix, starter, excel, which matches the
        /// last four columns of the Features rows. For example, TSIdle passes false, true, false,
        /// false, so only UseTwix is true for it.
        /// </summary>
        public Behaviour(string stateName, FeatureEnum f1, FeatureEnum f2, FeatureEnum f3, FeatureEnum f4, string defaultButton, bool outlook, bool twix, bool starter, bool excel)
        {
            StateName = stateName;
            Feature1 = f1;
            Feature2 = f2;
            Feature3 = f3;
            Feature4 = f4;
            DefaultButton = defaultButton;
            UseExcel = excel;
            UseTwix = twix;
            UseStarter = starter;
            UseOutlook = outlook;
        }


        /// <summary>
        /// Each row gives the state name, feature slots 1 to 4, the default button name, then
        /// UseOutlook, UseTwix, UseStarter and UseExcel. UseTwix is true only for TSUninitialised,
        /// TSIdle and TSQueueCall. UseOutlook and UseStarter are true for TSRingback, TSBusy,
        /// TSConnected, TSHeld, TSOffering, TSCallWaiting and TSOnHold. UseExcel is true for the
        /// same rows except TSCallWaiting. Slot 4 is used only by TSConnectedEC and TSConnectedCC,
        /// both with Conference.
        /// </summary>
        static public Behaviour[] Features = {      // icons for TR   QH  IR   QC   KO  KR   AB  LH    NAC ZQ XT HA  NE DK SWG SNG SZS
                    new Behaviour ("TSUninitialised", 		FeatureEnum.None,		FeatureEnum.None, FeatureEnum.None, FeatureEnum.None, "btnOK", 	false, true, false, false),  // -  
                    new Behaviour ("TSIdle", 				FeatureEnum.MakeCall,	FeatureEnum.None, FeatureEnum.None, FeatureEnum.None, "btnCall",   false, true, false, false),  // -  
                    new Behaviour ("TSDialing", 			FeatureEnum.None,		FeatureEnum.Drop, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -  

                    new Behaviour ("TSRingback", 			FeatureEnum.None,		FeatureEnum.Drop, FeatureEnum.None, FeatureEnum.None, "btnDrop",   true, false, true, true),  // +++ x  
                    new Behaviour ("TSBusy", 			    FeatureEnum.None,		FeatureEnum.Drop, FeatureEnum.None, FeatureEnum.None, "btnDrop",   true, false, true, true),  // +++ x  
                    new Behaviour ("TSConnected", 		    FeatureEnum.Hold,		FeatureEnum.Drop, FeatureEnum.Transfer, FeatureEnum.None, "btnDrop",   true, false, true, true),  // +++ x   
                    new Behaviour ("TSHeld",                FeatureEnum.None, 		FeatureEnum.Drop, FeatureEnum.None, FeatureEnum.None, "btnDrop",   true, false, true, true),  // +++ x  
                    
                    new Behaviour ("TSDialingEC", 			FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnOK",   false, false, false, false),  // -- x   
                    new Behaviour ("TSBusyEC", 		FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSRingbackEC", 			FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.Transfer, FeatureEnum.None, "btnTX",   false, false, false, false),  // -- x   
                    new Behaviour ("TSConnectedEC", 		FeatureEnum.None,		FeatureEnum.SwapCalls, FeatureEnum.Transfer, FeatureEnum.Conference, "btnTX",   false, false, false, false),  //+-- x  
                    new Behaviour ("TSHeldEC",			    FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSDisconnectedEC",      FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSOffering", 			FeatureEnum.Answer,		FeatureEnum.None, FeatureEnum.None, FeatureEnum.None, "btnCall",   true, false, true, true),  // +++ x   
                    new Behaviour ("TSCallWaiting", 		FeatureEnum.AnswerCW,	FeatureEnum.EndCW, FeatureEnum.None, FeatureEnum.None, "btnCall",   true, false, true, false),  // +++ x   
                    new Behaviour ("TSConnDisconn", 		FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   

                    new Behaviour ("TSDialingCC", 			FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnOK",   false, false, false, false),  // -- x   
                    new Behaviour ("TSBusyCC", 		FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSRingbackCC", 			FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.Transfer, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSConnectedCC", 		FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.Conference, "btnConf",   false, false, false, false),  // -- x   
                    new Behaviour ("TSHeldCC",			    FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSConferenced",         FeatureEnum.None,		FeatureEnum.Drop, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSDisconnectedCC",      FeatureEnum.None,		FeatureEnum.CancelTX, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSDisconnected", 		FeatureEnum.None,		FeatureEnum.Drop, FeatureEnum.None, FeatureEnum.None, "btnDrop",   false, false, false, false),  // -- x   
                    new Behaviour ("TSOnHold", 		        FeatureEnum.UnHold,	    FeatureEnum.None, FeatureEnum.None, FeatureEnum.None, "btnCall",   true, false, true, true),  // +++ x   
                    new Behaviour ("TSQueueCall", 		    FeatureEnum.MakeCall,	FeatureEnum.None, FeatureEnum.None, FeatureEnum.None, "btnCall",   false, true, false, false),  // -  
                    new Behaviour ("TSDisconnCW", 			FeatureEnum.AnswerCW,	FeatureEnum.None, FeatureEnum.None, FeatureEnum.None, "btnCall",   false, false, false, false),  // -  
                    };

    }

}
