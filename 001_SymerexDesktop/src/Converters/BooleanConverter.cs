/*
 * Extension method on object that unboxes a Boolean into a plain bool and throws ArgumentException
 * for any other value, null included.
 */
using System;

namespace Symerex.Desktop.Converters
{
    static class BooleanConverter
    {
        public static bool AsBoolean(this object value)
        {
            bool returnValue = false;

            if(value is bool)
            {
                returnValue = (bool)value;
            }
            else if(value is bool?)
            {
                returnValue = (bool?)value == true;
            }
            else
            { 
                // A null reference matches neither type test, so null ends up here too.
                throw new ArgumentException("Parameter value must be a System.Boolean or a Nullable Boolean.", "value"); 
            }

            return returnValue;
        }
    }
}
