/*
 * Registers the forum's section of a user profile with the profile framework. A single shared
 * instance reports the key, the localized titles and two fields: a read-only post count and an
 * editable signature. It builds the admin editor from a user control and the public facade from
 * BXForumUser, and hands out per-field editors and views by field name. Those editors and views
 * reach the data by casting the supplied profile to BXForumUser.PublicFacade and reading or
 * writing the named value on its ForumUser, so they expect the facade this provider creates.
 * Signatures are rendered through BXForumSignatureChain.
 */
using System;
using System.Collections.Generic;
using System.Web.Compilation;
using Nordenex.UI;
using Nordenex.Services.User;
using Nordenex.Services.Text;
using Nordenex.Components;
using Nordenex.DataTypes;
using System.Web.UI;
using Nordenex.Components.Editor;

namespace Nordenex.Forum
{
    internal class BXForumProfileProvider : BXUserProfileExtensionProvider
    {
        /// <summary>
        /// The private constructor makes this static instance the only one.
        /// </summary>
        private static BXForumProfileProvider instance = new BXForumProfileProvider();
        public static BXForumProfileProvider Instance { get { return instance; } }

        public override string UniqueKey
        {
            get { return "NordenexForum"; ; }
        }

        public override string ShortTitle
        {
            get { return BXForumModule.GetMessage("Forum.Profile.Title"); }
        }

        public override string LongTitle
        {
            get { return BXForumModule.GetMessage("Forum.Profile.Desc"); }
        }

        private struct ProfileFieldInfo
        {
            public string Id;
            public string ResourceId;
            public bool IsReadOnly;

            public ProfileFieldInfo(string id, string resourceId, bool isReadOnly)
            {
                Id = id;
                ResourceId = resourceId;
                IsReadOnly = isReadOnly;
            }
        }

        /// <summary>
        /// Id is the profile value name, and ResourceId is the key looked up under the UserProfile
        /// resource group for the title. Posts is marked read-only, matching
        /// CreateDefaultPublicEditor, which handles only Signature.
        /// </summary>
        readonly ProfileFieldInfo[] fields = new ProfileFieldInfo[]
            {
                new ProfileFieldInfo("Posts", "Posts", true),
                new ProfileFieldInfo("Signature", "Signature", false),
            };

        private BXForumProfileProvider()
        {
			// Do nothing
		}

        public override BXUserProfileFieldInfo[] GetAvailableFields()
        {
            // Titles are localized on every call, producing one BXUserProfileFieldInfo per entry
            // in table order.
            return Array.ConvertAll(fields, (input) => new BXUserProfileFieldInfo(input.Id, BXForumModule.GetMessage("UserProfile", input.ResourceId), input.IsReadOnly));
        }

        public override BXUserProfileAdminFacade CreateAdminFacade()
        {
            // The admin editor is compiled from the virtual path at call time and must derive from
            // BXUserProfileAdminEditor, or the cast fails.
            return new BXUserProfileAdminEditorAdapter((BXUserProfileAdminEditor)BuildManager.CreateInstanceFromVirtualPath("~/nordenex/admin/controls/Forum/ProfileEditor.ascx", typeof(BXUserProfileAdminEditor)));
        }

        public override BXUserProfilePublicFacade CreatePublicFacade()
        {
            return new BXForumUser.PublicFacade();
        }

        private class FieldEditor<T> : BXUserProfileFieldPublicEditor
        {
            private string fieldName;
            private IBXFieldEditor<T> editor;

            public FieldEditor(string fieldName, IBXFieldEditor<T> editor)
            {
                this.fieldName = fieldName;
                this.editor = editor;
            }

            public override void Load(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
            {
                BXForumUser forumPofile = ((BXForumUser.PublicFacade)profile).ForumUser;
                // When the facade carries no forum user, the editor is loaded with default(T),
                // which is null for the string signature.
                editor.Load((forumPofile == null) ? default(T) : forumPofile.GetValue<T>(fieldName), settings);
            }

            public override bool Validate(string formFieldName, ICollection<string> errors)
            {
                return editor.Validate(formFieldName, errors);
            }

            public override void Save(string formFieldName, BXUserProfilePublicFacade profile)
            {
                BXForumUser forumProfile = ((BXForumUser.PublicFacade)profile).ForumUser;
                // Writes the editor's result into the Values dictionary under the same field name
                // that Load read from.
                forumProfile.Values[fieldName] = editor.Save(formFieldName);
            }

            public override string Render(string formFieldName, string uniqueID)
            {
                return editor.Render(formFieldName, uniqueID);
            }

            public override void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
            {
                editor.Render(formFieldName, uniqueID, writer);
            }
        }

        private class FieldView<T> : BXUserProfileFieldPublicView
        {
            private string fieldName;
            private IBXFieldView<T> view;

            public FieldView(string fieldName, IBXFieldView<T> view)
            {
                this.fieldName = fieldName;
                this.view = view;
            }

            public override void Init(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
            {
                base.Init(profile, settings);
                // This reads straight from ForumUser, so it requires the facade to carry a forum
                // user.
                view.Init(((BXForumUser.PublicFacade)profile).ForumUser.GetValue<T>(fieldName), settings);
            }

            public override string Render(string uniqueID)
            {
                return view.Render(uniqueID);
            }

            public override void Render(string uniqueID, HtmlTextWriter writer)
            {
                view.Render(uniqueID, writer);
            }

            public override bool IsEmpty
            {
                get { return view.IsEmpty; }
            }
        }

        private class SignatureView : BXUserProfileFieldPublicView
        {
            private string content;            
            private BXForumSignatureChain chain;

            private BXForumSignatureChain Chain
            {
                // The signature chain is created on the first non-empty render and then reused by
                // this view.
                get { return chain ?? (chain = new BXForumSignatureChain()); }
            }

            public override void Init(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
            {
                base.Init(profile, settings);
                BXForumUser forumProfile = ((BXForumUser.PublicFacade)profile).ForumUser;
                // Content is captured at Init, so Render depends on Init having been called first.
                this.content = forumProfile.GetValue<string>("Signature");
            }

            public override string Render(string uniqueID)
            {
                // Empty content skips the chain entirely, returning String.Empty here and writing
                // nothing in the writer overload.
                if (IsEmpty)
                    return String.Empty;

                return Chain.Process(content);
            }

            public override void Render(string uniqueID, HtmlTextWriter writer)
            {
                if (IsEmpty)
                    return;

                Chain.Process(content, writer);
            }

            public override bool IsEmpty
            {
                get { return BXStringUtility.IsNullOrTrimEmpty(content); }
            }
        }

        public override BXUserProfileFieldPublicEditor CreateDefaultPublicEditor(string name)
        {
            switch (name)
            {
                case "Signature":
                    return new FieldEditor<string>("Signature", new BXTextFieldEditor());
            }

            // Any other name, including Posts, ends here with an InvalidOperationException.
            throw new InvalidOperationException("The field '" + name + "' doesn't support editing.");
        }

        public override BXUserProfileFieldPublicView ProvideDefaultPublicView(string name)
        {
            switch (name)
            {
                case "Posts":
                    // The post count is shown through a text view typed to int.
                    return new FieldView<int>("Posts", new BXTextFieldView());
                case "Signature":
                    return new SignatureView();
            }

            throw new InvalidOperationException("The field '" + name + "' doesn't support viewing.");
        }

        public override void FillPublicEditorSettings(string name, BXParamsBag<object> settings)
        {
            // Only the signature editor gets an extra setting, multiLine set to true; other names
            // leave the bag unchanged.
            if (name == "Signature")
                settings["multiLine"] = true;
        }
    }
}
