/*
 * Holds a registration function string and formats it as a script object literal with a register
 * member.
 */
using System.Web;

namespace Nordenex.UI
{
    class BXWysiwygEditorRegistrator
    {
        private string registratorFunction;

        public string RegistratorFunction
        {
            get { return registratorFunction; }
            set { registratorFunction = value; }
        }

        public override string ToString()
        {
            // For example, "init" gives { register: init }, and null gives { register: null }.
            var result = string.Format("{{ register: {0} }}", registratorFunction ?? "null");
            return result;
        }
    }
}
