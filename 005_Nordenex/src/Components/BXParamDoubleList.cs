/*
 * A DoubleList component parameter whose constructor only forwards title, value and category.
 */
namespace Nordenex.Components
{
    public class BXParamDoubleList : BXParam
    {
        public BXParamDoubleList(string title, string value, BXCategory category)
            : base(title, BXParamType.DoubleList, value, category, null)
        { }
    }
}
