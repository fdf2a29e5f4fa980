/*
 * A record of one journal call: name, number, start time, direction, answer mode, duration in
 * seconds, charge, who answered, a note and address fields. Duration and Icon are computed on read
 * and marked XmlIgnore, so only the plain properties pass through XmlSerializer, and the public
 * parameterless constructor lets that serializer create instances.
 */
using System;
using System.Xml.Serialization;

namespace xCall
{
	public class JournalEntry
	{
        /// <summary>
        /// Written only by the private Icon setter; the Icon getter builds its path afresh and
        /// never reads this field.
        /// </summary>
        [XmlIgnore()]
        private string _icon;

		private string name;
        public string Name { get => name; set => name = value; }

		private string number;
        public string Number { get => number; set => number = value; }

		private DateTime time;
        public DateTime Time { get => time; set => time = value; }

		private bool inbound;
        public bool Inbound { get => inbound; set => inbound = value; }

		private int answer_mode;
        public int AnswerMode { get => answer_mode; set => answer_mode = value; }

        [XmlIgnore()]
        public TimeSpan Duration 
        { 
            get 
            { 
                // Built from seconds alone, e.g. 3725 gives 1:02:05, since the TimeSpan
                // constructor carries the excess seconds into minutes and hours.
                return new TimeSpan(0, 0, this.DurationInSecs);
            } 
        }

        int duration_in_secs;
        public int DurationInSecs { get => duration_in_secs; set => duration_in_secs = value; }

		private string charge;
        public string Charge { get => charge; set => charge = value; }

		private string answered_by;
        public string AnsweredBy { get => answered_by; set => answered_by = value; }

		private string note;
        public string Note { get => note; set => note = value; }

		private string address;
        public string Address { get => address; set  => address = value; }

        private string city;
        public string City { get => city; set => city = value; }

        public JournalEntry()
        {
        }

        [XmlIgnore()]
        public string Icon
        {
            get 
            { 
                // Inbound modes 0, 1 and 2 and outbound modes 0 and 1 map to an image; any other
                // combination returns the bare folder path "/Images/".
                string ico = "/Images/";

                if (this.Inbound)
                {
                    switch (this.AnswerMode)
                    {
                        case 0:
                            ico += "InNOK.png";
                            break;
                        case 1:
                            ico += "InOK.png";
                            break;
                        case 2:
                            ico += "InGroup.png";
                            break;
                    }
                }
                else
                {
                    switch (this.AnswerMode)
                    {
                        case 0:
                            ico += "OutNOK.png";
                            break;
                        case 1:
                            ico += "OutOK.png";
                            break;
                    }
                }

                return ico;
            }

            private set
            {
                _icon = value;
            }

        }

        /// <summary>
        /// Address and City are not set here and stay null until assigned.
        /// </summary>
        public JournalEntry(string name, string number, DateTime time, bool inbound, int answerMode, int durationInSecs, string charge, string answeredBy, string note)
        {
        	Name = name;
        	Number = number;
			Time = time;
			Inbound = inbound;
            AnswerMode = answerMode;
            DurationInSecs = durationInSecs;
			Charge = charge;
			AnsweredBy = answeredBy;
            Note = note;
        }
    }
}
