/*
 * Holds module configuration elements parsed from a configuration section, each keyed by its Id.
 * The configuration runtime calls CreateNewElement for every element it reads and GetElementKey to
 * identify it.
 */
using System.Configuration;

namespace Nordenex.Modules
{
    public class BXModuleConfigElementCollection : ConfigurationElementCollection
    {
        public BXModuleConfigElement this[int index]
        {
            get
            {
                return (BXModuleConfigElement)BaseGet(index);
            }
            set
            {
                // The setter replaces rather than shifts: any element at the index is removed
                // before the new one is inserted there.
                if (BaseGet(index) != null)
                    BaseRemoveAt(index);

                BaseAdd(index, value);
            }
        }

        public void Add(BXModuleConfigElement elem)
        {
            BaseAdd(-1, elem);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }


        protected override ConfigurationElement CreateNewElement()
        {
            return new BXModuleConfigElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((BXModuleConfigElement)element).Id;
        }
    }
}
