/*
 * Converts a sequence into an array, one element at a time, with a supplied delegate. The array is
 * built eagerly in the constructor and is handed out through an implicit conversion to
 * TargetType[].
 */
using System;
using System.Collections.Generic;

namespace Nordenex.DataTypes
{
    public class BXToArray<SourceType, TargetType>
    {
        public delegate TargetType Converter(SourceType s);

        private TargetType[] data;

        public BXToArray(IEnumerable<SourceType> s, Converter c)
        {
            List<TargetType> result = new List<TargetType>();

            foreach (SourceType item in s)
            {
                result.Add(c(item));
            }
            data = result.ToArray();
        }

        public static implicit operator TargetType[](BXToArray<SourceType, TargetType> t)
        {
            return t.data;
        }
    }
}
