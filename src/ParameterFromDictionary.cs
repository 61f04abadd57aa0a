/*
 * Presents a dictionary as an IParameterBinaryFormatSource so that
 * ParameterBinaryFormat.WriteParameters can write it. Parameter index i maps to a name, either the
 * i-th entry of sortOrder or the i-th key of the dictionary, and type and value are both looked up
 * by that name. The type comes from the types map when it has the name, otherwise from T; in the
 * first case the value is converted to the matching CLR type. Passing back the ListOfTypes that
 * ParameterToDictionary fills when reading lets values held as T be written with their original
 * wire types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace Ixritra.Voxi.Serialization
{
    public class ParameterFromDictionary<T> : IParameterBinaryFormatSource
    {
        private IDictionary<string, T> listOfParameters;
        private Dictionary<string, BinaryFormat.IxritraBinaryType> listOfTypes;
        private IEnumerable<string> sortOrder;

        /// <summary>
        /// Without a types map, every parameter gets the type derived from T, so T must be one of
        /// the types that GetParameterType lists.
        /// </summary>
        public ParameterFromDictionary(IDictionary<string, T> dictionary)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException();
            }
            this.listOfParameters = dictionary;
        }

        public ParameterFromDictionary(IDictionary<string, T> dictionary, Dictionary<string, BinaryFormat.IxritraBinaryType> types, IEnumerable<string> sortOrder = null)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException();
            }
            this.listOfParameters = dictionary;
            this.listOfTypes = types;
            this.sortOrder = sortOrder;

            // sortOrder must name as many entries as the dictionary has. Its names must also be
            // keys, or GetParameterValue throws when looking them up.
            if (sortOrder != null && dictionary.Count != sortOrder.Count())
            {
                throw new ArgumentException();
            }
        }

        #region IParameterBinaryFormatSource Members

        public uint NumberOfParameters
        {
            get { return (uint)(listOfParameters.Count); }
        }

        public string GetParameterName(uint parameterIndex)
        {
            if (sortOrder != null)
            {
                // ElementAt walks the sequence, so each lookup takes time linear in the index.
                return sortOrder.ElementAt((int)parameterIndex);
            }
            else
            {
                // Without sortOrder, indices follow the dictionary's key enumeration; name and
                // value stay paired because the value is fetched by this name.
                return listOfParameters.Keys.ElementAt((int)parameterIndex);
            }
        }

        public BinaryFormat.IxritraBinaryType GetParameterType(uint parameterIndex)
        {
            string name = GetParameterName(parameterIndex);
            if ((listOfTypes != null) && (listOfTypes.ContainsKey(name)))
            {
                return listOfTypes[name];
            }
            else
            {
                // Fallback when no explicit type exists, based on an exact match of T. For T of
                // object, every parameter therefore needs an entry in the types map or this
                // throws.
                Type type = typeof(T);
                if (type == typeof(byte))
                {
                    return BinaryFormat.IxritraBinaryType.U8;
                }
                else if (type == typeof(ushort))
                {
                    return BinaryFormat.IxritraBinaryType.U16;
                }
                else if (type == typeof(uint))
                {
                    return BinaryFormat.IxritraBinaryType.U32;
                }
                else if (type == typeof(ulong))
                {
                    return BinaryFormat.IxritraBinaryType.U64;
                }
                else if (type == typeof(sbyte))
                {
                    return BinaryFormat.IxritraBinaryType.S8;
                }
                else if (type == typeof(short))
                {
                    return BinaryFormat.IxritraBinaryType.S16;
                }
                else if (type == typeof(int))
                {
                    return BinaryFormat.IxritraBinaryType.S32;
                }
                else if (type == typeof(long))
                {
                    return BinaryFormat.IxritraBinaryType.S64;
                }
                else if (type == typeof(bool))
                {
                    return BinaryFormat.IxritraBinaryType.TF;
                }
                else if (type == typeof(float))
                {
                    return BinaryFormat.IxritraBinaryType.F32;
                }
                else if (type == typeof(double))
                {
                    return BinaryFormat.IxritraBinaryType.F64;
                }
                else if (type == typeof(string))
                {
                    return BinaryFormat.IxritraBinaryType.Text;
                }

                throw new InvalidOperationException(Resources.ExceptionMessages.INVALID_PARAMETER_TYPE);

            }
        }

        public object GetParameterValue(uint parameterIndex)
        {
            string name = GetParameterName(parameterIndex);
            T value = listOfParameters[name];

            if ((listOfTypes != null) && (listOfTypes.ContainsKey(name)))
            {
                // Convert.ChangeType turns the stored value into the CLR type of the declared wire
                // type, so the value matches that type. For example, with T as string, "12" with
                // type U16 becomes ushort 12.
                return Convert.ChangeType(value, TypeToCast(listOfTypes[name]));
            }
            else
            {
                // Without an explicit type, the value is returned as stored, and its type already
                // matches the one derived from T.
                return value;
            }
        }
        #endregion // IParameterBinaryFormatSource

        /// <summary>
        /// Inverse of the T-based mapping in GetParameterType: each wire type gives the CLR type
        /// used by Convert.ChangeType.
        /// </summary>
        private Type TypeToCast(BinaryFormat.IxritraBinaryType type)
        {
            if (type == BinaryFormat.IxritraBinaryType.U8)
            {
                return typeof(byte);
            }
            else if (type == BinaryFormat.IxritraBinaryType.U16)
            {
                return typeof(ushort);
            }
            else if (type == BinaryFormat.IxritraBinaryType.U32)
            {
                return typeof(uint);
            }
            else if (type == BinaryFormat.IxritraBinaryType.U64)
            {
                return typeof(ulong);
            }
            else if (type == BinaryFormat.IxritraBinaryType.S8)
            {
                return typeof(sbyte);
            }
            else if (type == BinaryFormat.IxritraBinaryType.S16)
            {
                return typeof(short);
            }
            else if (type == BinaryFormat.IxritraBinaryType.S32)
            {
                return typeof(int);
            }
            else if (type == BinaryFormat.IxritraBinaryType.S64)
            {
                return typeof(long);
            }
            else if (type == BinaryFormat.IxritraBinaryType.TF)
            {
                return typeof(bool);
            }
            else if (type == BinaryFormat.IxritraBinaryType.F32)
            {
                return typeof(float);
            }
            else if (type == BinaryFormat.IxritraBinaryType.F64)
            {
                return typeof(double);
            }
            else if (type == BinaryFormat.IxritraBinaryType.Text)
            {
                return typeof(string);
            }
            throw new InvalidOperationException(Resources.ExceptionMessages.INVALID_PARAMETER_TYPE);
        }
    }
}
