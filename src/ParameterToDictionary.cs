using System;
using System.Collections.Generic;

namespace Ixritra.Voxi.Serialization
{
    public class ParameterToDictionary<T> : IParameterBinaryFormatDestination
    {
        public Dictionary<string, T> ListOfParameters { get; private set; }
        public Dictionary<string, BinaryFormat.IxritraBinaryType> ListOfTypes { get; private set; }
        #region Constructors
        public ParameterToDictionary()
        {
            ListOfParameters = new Dictionary<string, T>();
            ListOfTypes = new Dictionary<string, BinaryFormat.IxritraBinaryType>();
        }
        #endregion

        #region IParameterBinaryFormatDestination Members

        /// <summary>
        /// Non-text values are converted to T and their wire type is recorded so they can be
        /// written back with the same type; text values are cast directly. A repeated name throws.
        /// </summary>
        public void AddParameter(string name, BinaryFormat.IxritraBinaryType type, object value)
        {
            // Parameters are all string values until they are needed, at which point
            // they need to be converted to the right type (double, int, whatever).
            // Because of that, store the type with the value and convert if needed later.
            if (type != BinaryFormat.IxritraBinaryType.Text)
            {
                ListOfParameters.Add(name, (T)Convert.ChangeType(value, typeof(T)));
                ListOfTypes.Add(name, type);
            }
            else
            {
                ListOfParameters.Add(name, (T)value);
            }
        }

        #endregion // IParameterBinaryFormatDestination
    }
}
