/*
 * Fixed set of notification sources, each with a number and a display name; the private
 * constructor means the five static fields are the only instances. FromString finds one by
 * case-insensitive name through reflection over the public fields, and ToString and GetValue
 * return the name and number.
 */
using System;
using System.Reflection;

namespace MagHubShared
{
    public class NotificationSource
    {
        public static readonly NotificationSource Sentinel = new NotificationSource(1, "Sentinel");
        public static readonly NotificationSource Magneto = new NotificationSource(2, "Magneto");
        public static readonly NotificationSource Session = new NotificationSource(3, "Session");
        public static readonly NotificationSource Cluster = new NotificationSource(4, "Cluster");
        public static readonly NotificationSource CloudConnectAccount = new NotificationSource(5, "CloudConnectAccount");

        private string _sourceName;
        private int _value;
        private NotificationSource(int value, string name)
        {
            _sourceName = name;
            _value = value;
        }

        public static NotificationSource FromString(string stringToParse)
        {
            // A null argument throws here.
            stringToParse = stringToParse.ToLowerInvariant();
            // GetFields returns the public fields, which are the five static instances; the
            // private name and value fields are not included.
            foreach(var fieldInfo in typeof(NotificationSource).GetFields())
            {
                var source = fieldInfo.GetValue(null) as NotificationSource;
                if(source == null)
                {
                    // Any public field not holding a NotificationSource ends the search with null.
                    return null;
                }
                // "CLUSTER" or "cluster" both match Cluster, since both sides are lowercased.
                if(source.CompareString(stringToParse))
                {
                    return source;
                }
            }
            return null;
        }

        private bool CompareString(string comparison)
        {
            return _sourceName.ToLowerInvariant().Equals(comparison);
        }

        public override string ToString()
        {
            return _sourceName;
        }

        public int GetValue()
        {
            return _value;
        }
    }
}
