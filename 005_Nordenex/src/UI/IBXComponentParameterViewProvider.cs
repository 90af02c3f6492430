using Nordenex.Components;

namespace Nordenex.UI
{
	/// <summary>
	/// Supplies the editor view of the parameters it accepts; providers answer the
	/// "Nordenex.Components.GetParameterViewProviders" command.
	/// </summary>
	internal interface IBXComponentParameterViewProvider
	{
		bool Accepts(BXParam parameter);

		BXComponentParameterView ProvideEditorView(BXParam parameter, BXComponent component, string parameterKey);

		BXWysiwygEditorRegistrator ProvideWysiwygRegistrator(BXParam parameter, BXComponentParameterViewRegistrationOptions options);
	}
}
