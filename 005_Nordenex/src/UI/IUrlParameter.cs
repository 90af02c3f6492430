/*
 * Describes a named URL parameter with a readable and writable name and value, plus a write-only
 * Str.
 */
namespace Nordenex.UI
{
    public interface IUrlParameter
    {
        string ParameterName { get; set;}
        string ParameterValue { get; set; }
        string Str { set; }
    }
}
