/*
 * Cost centres with a name and a number, kept in one static list that starts with a "-" entry
 * whose number is null. The two-argument constructor adds the new object to that list only when
 * the number parses as an Int32 and the name is non-empty; the parameterless constructor never
 * adds.
 */
using System;
using System.Collections.Generic;

namespace xCall
{
    public class Kostenstelle
    {
        private static readonly List<Kostenstelle> _list;
        private string name;
        private string number;

        public Kostenstelle()
        {

        }
       

        public Kostenstelle(string name, string number)
        {
            this.Name = name;
            this.Number = number;

            int result;
            bool parsed = Int32.TryParse(number, out result);
            if(parsed && ( ! string.IsNullOrEmpty(name) ))
            {
                // No duplicate check is made; e.g. ("Sales", "4711") is added each time it is
                // built, while ("Sales", "47a") or ("", "4711") is never added.
                List.Add(this);
            }
        }

        static Kostenstelle()
        {
            _list = null;

            if( _list == null )
            {
                _list = new List<Kostenstelle>();
                Kostenstelle k = new Kostenstelle();
                k.Name = "-";
                k.Number = null;
                _list.Add(k);
            }
        }

        public static List<Kostenstelle> List 
        { 
            get 
            {
                return _list;
            } 
        }
        public string Name { get => name; set => name = value; }
        public string Number { get => number; set => number = value; }
    }
}
