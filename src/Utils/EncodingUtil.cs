/*
 * Caches the platform's list of encodings, sorted so that UTF-8 comes first, US-ASCII next and the
 * rest by display name, and looks entries up by their position in that list. Every accessor goes
 * through GetEncodings, so an index from GetIndexForName or a position in GetEncodingDisplayNames
 * matches the *At methods. The list is built on the first call and reused after that.
 */
using System;
using System.Text;

namespace Tallenia.Utils
{
	/// <summary>
	/// Manages the available text encodings that Tallenia can decode text with.
	/// </summary>
	class EncodingUtil
	{
        /// <summary>
        /// Null until the first GetEncodings call; after that it holds the sorted array.
        /// </summary>
        private static EncodingInfo[] _allencodings = null;

        /// <summary>
        /// Retrieves the array of available encoding info.
        /// </summary>
        public static EncodingInfo[] GetEncodings()
        {
            if (_allencodings == null)
            {
                _allencodings = Encoding.GetEncodings();
                // Equal code pages compare as 0. Otherwise UTF-8 wins, then US-ASCII, then display
                // names decide; comparing "utf-8" (x) with "us-ascii" (y) returns -1, so UTF-8
                // stays ahead.
                System.Array.Sort(_allencodings, (x, y) => 
                    x.CodePage != y.CodePage ? 
                        !x.Name.ToLower().Equals("utf-8") ?
                            !y.Name.ToLower().Equals("utf-8") ?
                                !x.Name.ToLower().Equals("us-ascii") ?
                                    !y.Name.ToLower().Equals("us-ascii") ?
                                        x.DisplayName.CompareTo(y.DisplayName)
                                    :
                                        1
                                :
                                    -1
                            :
                                1
                        :
                            -1
                    :
                       0
                );
            }

            return _allencodings;
        }

        public static string[] GetEncodingDisplayNames()
        {
            EncodingInfo[] encodings = GetEncodings();
            string[] displayNames = new string[encodings.Length];

            for (int i = 0; i < encodings.Length; i++)
            {
                displayNames[i] = encodings[i].DisplayName;
            }

            return displayNames;
        }

        public static int GetIndexForName(string encodingName)
        {
            EncodingInfo[] encodings = GetEncodings();

            for (int i = 0; i < encodings.Length; i++)
            {
                // The match ignores case and the first match wins. A null encodingName throws
                // here.
                if (encodings[i].Name.ToLower().Equals(encodingName.ToLower()))
                {
                    return i;
                }
            }

            return -1;
        }

        public static string GetEncodingNameAt(int i)
        {
            // An index outside the array, such as -1 from GetIndexForName, throws
            // IndexOutOfRangeException.
            return GetEncodings()[i].Name;
        }

        public static string GetEncodingDisplayNameAt(int i)
        {
            return GetEncodings()[i].DisplayName;
        }

        public static int GetEncodingCodepageAt(int i)
        {
            return GetEncodings()[i].CodePage;
        }

        public static Encoding GetEncodingAt(int i)
        {
            return GetEncodings()[i].GetEncoding();
        }
    }
}
