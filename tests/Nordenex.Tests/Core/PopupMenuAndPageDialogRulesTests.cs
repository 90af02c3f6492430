/*
 * Unit tests for rules of the popup menu, admin menu and page-as-dialog classes, run on objects
 * built directly and not hosted in a page. The rules are how menu items serialise to the client's
 * JSON, that a read-only admin menu refuses to sort, how a dialog button set rebuilds its buttons
 * when its layout changes, and how the wizard step and navigation command collections guard order,
 * uniqueness and the current step. Each test acts on fresh objects and asserts either the values
 * they produce or the exception type they throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordenex.Modules;
using Nordenex.Services.Js;
using Nordenex.UI;
using Xunit;

namespace Nordenex.Tests.Core
{
	public class PopupMenuAndPageDialogRulesTests
	{
		[Fact]
		public void PopupMenuItemsSerialiseForTheClientMenuWithSubmenusAndSeparators()
		{
			BXPopupMenuItem item = new BXPopupMenuItem();
			item.Text = "A & B";
			item.ClientClickScript = "go()";
			item.IsDefault = true;

			BXPopupMenuItemContainer container = new BXPopupMenuItemContainer();
			container.Text = "Files";
			container.Items.Add(item);
			container.Items.Add(new BXPopupMenuSeparator());

			// The expected JSON shows the escaping and key order: the ampersand in Text becomes
			// &amp;, DEFAULT is written before TEXT and ONCLICK, and a separator serialises to
			// SEPARATOR true alone.
			Assert.Equal(
				"{'TEXT':'Files', 'MENU':[{'DEFAULT':true, 'TEXT':'A &amp; B', 'ONCLICK':'go()'}, {'SEPARATOR':true}]}",
				BXJSUtility.BuildJSON(container.SerializeParameters()));

			// An empty submenu sends no MENU at all.
			Assert.False(new BXPopupMenuItemContainer().SerializeParameters().ContainsKey("MENU"));
		}

		[Fact]
		public void PopupMenuItemWithOnlyAServerHandlerNeedsAPage()
		{
			// Only a server-side handler is set and no ClientClickScript, and the item is in no
			// page, so serialising has no click script to write and must throw.
			BXPopupMenuItem item = new BXPopupMenuItem();
			item.ClientClickEventHandler = delegate { };

			Assert.Throws<InvalidOperationException>(() => item.SerializeParameters());
		}

		[Fact]
		public void ReadOnlyAdminMenuRefusesToSortAndKeepsItsItems()
		{
			// Items go in as b then a, with sort values 20 and 10; the last assert checks that the
			// refused Sort left that insertion order untouched.
			BXAdminMenuItemCollection menu = new BXAdminMenuItemCollection();
			menu.Add(new BXAdminMenuItem("b", "B", "/b", null, null, 20));
			menu.Add(new BXAdminMenuItem("a", "A", "/a", null, null, 10));
			menu.SetReadOnly();

			Assert.Throws<NotSupportedException>(() => menu.Sort(new BXAdminMenuItemsComparer()));
			Assert.Equal("b,a", string.Join(",", menu.Select(item => item.ItemId)));
		}

		[Fact]
		public void ButtonSetBuildsTheButtonsOfEachLayoutAndKeepsCustomTexts()
		{
			BXPageAsDialogButtonSet set = new BXPageAsDialogButtonSet(new BXPageAsDialogBehaviour());

			// A set built on a default behaviour takes SaveCancel, and each button carries its
			// entry name in the entryId attribute.
			Assert.Equal(BXPageAsDialogButtonSetLayout.SaveCancel, set.Layout);
			Assert.Equal(new[] { "Save", "Cancel" }, set.Buttons.Select(b => b.Attributes["entryId"]).ToArray());

			// The text is set before the layout changes and still shows on the rebuilt Done
			// button, so custom texts outlive a layout switch; button IDs differ from entry names,
			// as Done becomes btn_popup_finish.
			set.SetButtonText(BXPageAsDialogButtonEntry.Done, "Finish");
			set.Layout = BXPageAsDialogButtonSetLayout.PreviousNextDoneCancel;
			Assert.Equal(new[] { "btn_popup_prev", "btn_popup_next", "btn_popup_finish", "btn_popup_cancel" }, set.Buttons.Select(b => b.ID).ToArray());
			Assert.Equal("Finish", set.Buttons[2].Attributes["value"]);

			// Only Save, Cancel, Yes and No can be looked up; one missing from the layout is null.
			Assert.Throws<NotSupportedException>(() => set.GetButton(BXPageAsDialogButtonEntry.Next));
			// Yes is an entry that can be looked up but is absent from the PreviousNextDoneCancel
			// layout, so GetButton returns null while SetButtonVisible throws.
			Assert.Null(set.GetButton(BXPageAsDialogButtonEntry.Yes));
			Assert.Throws<InvalidOperationException>(() => set.SetButtonVisible(BXPageAsDialogButtonEntry.Yes, false));
		}

		[Fact]
		public void BehaviourAcceptsOnlyTheSingleStepLayouts()
		{
			BXPageAsDialogBehaviour behaviour = new BXPageAsDialogBehaviour();

			// YesNo is accepted and read back, while the four-button wizard layout is refused with
			// NotSupportedException.
			behaviour.ButonSetLayout = BXPageAsDialogButtonSetLayout.YesNo;
			Assert.Equal(BXPageAsDialogButtonSetLayout.YesNo, behaviour.ButonSetLayout);
			Assert.Throws<NotSupportedException>(() => behaviour.ButonSetLayout = BXPageAsDialogButtonSetLayout.PreviousNextDoneCancel);
		}

		[Fact]
		public void WizardStepsKeepTheirOrderAndTheCurrentStep()
		{
			BXPageAsDialogWizardStepCollection steps = new BXPageAsDialogWizardStepCollection();
			// An empty collection reports -1 as its current index.
			Assert.Equal(-1, steps.CurrentIndex);

			BXPageAsDialogWizardStep first = new BXPageAsDialogWizardStep { ID = "Start" };
			BXPageAsDialogWizardStep last = new BXPageAsDialogWizardStep { ID = "Finish" };
			steps.Add(first);
			steps.Add(new BXPageAsDialogWizardStep { ID = "Options" });
			steps.Add(last);

			// The first step added becomes current; IDs are unique and found in order.
			Assert.Equal(0, steps.CurrentIndex);
			// Adding a step sets the step's Collection back to the collection that holds it.
			Assert.Same(steps, first.Collection);
			// With the second argument true, "options" matches the step "Options" at index 1; with
			// false the match fails and -1 is returned.
			Assert.Equal(1, steps.FindIndexById("options", true));
			Assert.Equal(-1, steps.FindIndexById("options", false));
			// The new step is a different object, but its ID Start is taken, so Add refuses it.
			Assert.Throws<InvalidOperationException>(() => steps.Add(new BXPageAsDialogWizardStep { ID = "Start" }));
			// With three steps the valid indexes are 0 to 2, so 3 is out of range.
			Assert.Throws<ArgumentOutOfRangeException>(() => steps.CurrentIndex = 3);

			// Removing the current last step moves the current step back to the new last one.
			steps.CurrentIndex = 2;
			// Index 2 was current and last; after removal only indexes 0 and 1 remain, so current
			// becomes 1, and the removed step's Collection is cleared.
			steps.Remove(last);
			Assert.Equal(1, steps.CurrentIndex);
			Assert.Null(last.Collection);
		}

		[Fact]
		public void WizardNavigationHasOneCommandPerTypeAndNoCancel()
		{
			BXPageAsDialogWizardNavigationCommandCollection commands = new BXPageAsDialogWizardNavigationCommandCollection();
			// The collection refuses a second command by its type: the next Add uses the name
			// "other" but the same GoToNext type.
			commands.Add(new BXPageAsDialogWizardNavigationCommand(BXPageAsDialogWizardCommandType.GoToNext));

			Assert.Throws<InvalidOperationException>(() => commands.Add(new BXPageAsDialogWizardNavigationCommand("other", BXPageAsDialogWizardCommandType.GoToNext)));
			// Cancel is refused when the command is constructed, before any collection sees it.
			Assert.Throws<NotSupportedException>(() => new BXPageAsDialogWizardNavigationCommand(BXPageAsDialogWizardCommandType.Cancel));
			// The handler name is derived from the command type, here GoToNext to onnext.
			Assert.Equal("onnext", BXPageAsDialogWizardNavigationCommand.GetHandlerNameByType(BXPageAsDialogWizardCommandType.GoToNext));
		}
	}
}
