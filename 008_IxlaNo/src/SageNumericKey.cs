using System;
using System.Globalization;
using System.Text;
namespace IxlaNo {
    internal static class SageNumericKey {
        public static bool TryRead(string value,out int handle){
            // Surrounding quotes and anything after ';' are dropped. Plain digits or Base64 of
            // digits are accepted.
            handle=0;if(string.IsNullOrWhiteSpace(value))return false;string raw=value.Trim().Trim('\'').Split(';')[0];
            if(TryPositiveInt(raw,out handle))return true;
            try{return TryPositiveInt(Encoding.UTF8.GetString(Convert.FromBase64String(raw)),out handle);}catch(FormatException){return false;}
        }
        /// <summary>
        /// NumberStyles.None rejects signs and spaces, and zero is refused.
        /// </summary>
        static bool TryPositiveInt(string value,out int handle){return int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out handle)&&handle>0;}
    }
}
