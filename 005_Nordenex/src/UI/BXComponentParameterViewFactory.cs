/*
 * Builds the editor view for one component parameter. Create with a BXParam first asks the
 * external providers for the first one whose Accepts returns true. The providers are gathered by
 * sending a command and cached per HTTP request. If none accepts, it falls back to the other
 * Create, whose type switch maps each listed BXParamType to its built-in view class and throws for
 * any other value.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Nordenex.Components;
using Nordenex.Modules;

namespace Nordenex.UI
{
    /// <summary>
    /// Represents a class for creating BXComponentParameterView objects.
    /// </summary>
    public static class BXComponentParameterViewFactory
    {
        /// <summary>
        /// A private object instance serves as the HttpContext.Items key, so no string key used
        /// elsewhere can match it.
        /// </summary>
        private static readonly object ProvidersKey = new object();

        private static IEnumerable<IBXComponentParameterViewProvider> GetProviders()
        {
            var items = HttpContext.Current;
            // Outside a web request there is nowhere to cache, so providers are loaded afresh on
            // every call.
            if (items == null) return LoadProviders();
            // What is cached and returned is the deferred sequence from LoadProviders. The command
            // is sent each time that sequence is enumerated, not when it is stored.
            if (items.Items.Contains(ProvidersKey)) return (IEnumerable<IBXComponentParameterViewProvider>) items.Items[ProvidersKey];
            var viewProviders = LoadProviders();
            items.Items.Add(ProvidersKey, viewProviders);
            return viewProviders;
        }

        /// <summary>
        /// As an iterator, nothing here runs until enumeration starts. It then yields one provider
        /// per Ok result of the command.
        /// </summary>
        private static IEnumerable<IBXComponentParameterViewProvider> LoadProviders()
        {
            // try to load an external implementation of the strategy (parameter view provider) for it
            var cmd = new BXCommand("Nordenex.Components.GetParameterViewProviders").Send();
            foreach (var r in cmd.CommandResultDictionary.Values)
            {
                // Handlers that did not answer Ok are skipped. An Ok result that is not a provider
                // makes the cast throw InvalidCastException.
                if (r.CommandResult != BXCommandResultType.Ok) continue;
                yield return (IBXComponentParameterViewProvider) r.Result;
            }
        }

        public static BXComponentParameterView Create(BXComponent component, string parameterKey, BXParamType parameterType)
        {
            BXComponentParameterView view = null;
            switch (parameterType)
            {
                case BXParamType.YesNo:
                    view = new BXComponentParameterViewYesNo(component, parameterKey);
                    break;
                case BXParamType.Text:
                    view = new BXComponentParameterViewText(component, parameterKey);
                    break;
                case BXParamType.MultilineText:
                    view = new BXComponentParameterViewMultilineText(component, parameterKey);
                    break;
                case BXParamType.SingleSelection:
                    view = new BXComponentParameterViewSingleSelection(component, parameterKey);
                    break;
                case BXParamType.MultiSelection:
                    view = new BXComponentParameterViewMultiSelection(component, parameterKey);
                    break;
                case BXParamType.SingleSelectionWithText:
                    view = new BXComponentParameterViewSingleSelectionWithText(component, parameterKey);
                    break;
                case BXParamType.MultiSelectionWithText:
                    view = new BXComponentParameterViewMultiSelectionWithText(component, parameterKey);
                    break;
                case BXParamType.DoubleList:
                    view = new BXComponentParameterViewDoubleList(component, parameterKey);
                    break;
                case BXParamType.CustomFieldFilter:
                    view = new BXComponentParameterViewCustomFieldFilter(component, parameterKey);
                    break;
            }
            // A value with no case, such as an undefined numeric BXParamType, leaves view null and
            // ends here. Enum.GetName returns null for an undefined value, so the quoted name in
            // the message is then empty.
            if (view == null) throw new InvalidOperationException(string.Format("'{0}' is unknown in current context!", Enum.GetName(typeof (BXParamType), parameterType)));
            return view;
        }

        /// <summary>
        /// Creates a parameter view, using an external provider when one accepts the parameter.
        /// </summary>
        public static BXComponentParameterView Create(BXComponent component, string parameterKey, BXParam parameter)
        {
            var provider = FindProvider(parameter);
            // A provider that accepts the parameter decides the view entirely, and parameter.Type
            // is read only on fallback. For example, a DoubleList parameter that no provider
            // accepts yields BXComponentParameterViewDoubleList.
            return provider == null ? Create(component, parameterKey, parameter.Type) : provider.ProvideEditorView(parameter, component, parameterKey);
        }

        internal static IBXComponentParameterViewProvider FindProvider(BXParam parameter)
        {
            foreach (var p in GetProviders())
            {
                // The first provider in enumeration order that accepts wins, and later ones are
                // not consulted. Null is returned when none accepts or none was loaded.
                if(!p.Accepts(parameter)) continue;
                return p;
            }
            return null;
        }

    }
}
