/*
 * Pairs one string key with one string value; nothing is validated, so either may be null.
 */
using System;


namespace xCall
{
    public class NamedProperty
    {
        /// <summary>
        /// Leaves both Key and Value null until assigned.
        /// </summary>
        public NamedProperty()
        {
        }

        /// <summary>
        /// Stores k and v unchanged through the property setters.
        /// </summary>
        public NamedProperty(String k, String v)
        {
            Key = k;
            Value = v;
        }

        string key;

        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        string propertyValue;
        public string Value
        {
            get
            {
                return propertyValue;
            }
            set
            {
                propertyValue = value;
            }
        }
    }
}
