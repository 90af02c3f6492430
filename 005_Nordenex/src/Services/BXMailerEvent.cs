/*
 * Records a mail event as one row in b_MailerEvents: a template name, a site, a parameter
 * collection, a duplicate flag and a template id. Send then calls BXMailer.Check. All instances
 * share one static insert command. It is built lazily, and its parameter values are overwritten
 * and executed under a static lock on each send. Two static helpers convert between one-letter
 * stored status codes and BXMailerEventStatus.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Nordenex.DataLayer;
using System.Data;
using Nordenex.Services.Text;

namespace Nordenex.Services
{
    public class BXMailerEvent
    {
        #region Private Fields

        private int _TemplateId;
        /// <summary>
        /// Copied into a dictionary and serialized into a single column at Send time.
        /// </summary>
        private NameValueCollection _Parameters = new NameValueCollection();
        private string _TemplateName = "";
        private string _SiteName = "";
        /// <summary>
        /// Defaults to true and is stored as one character via BoolToChar.
        /// </summary>
        private bool _Duplicate = true;

        #endregion

        #region Commone Sql Classes

        /// <summary>
        /// Shared by every instance. Only its parameter values change per send, which is why Send
        /// holds _Lock while filling them in.
        /// </summary>
        private static BXSqlCommand _WriteEvent;

        /// <summary>
        /// Builds the command once. Later calls find it non-null and leave it unchanged.
        /// </summary>
        private static void CreateSqlClasses()
        {
            if (_WriteEvent == null)
            {
                #region WriteEvent
                _WriteEvent = new BXSqlCommand("INSERT INTO b_MailerEvents (template, site, parameters, duplicate, template_id) VALUES (@template, @site, @parameters, @duplicate, @template_id)");
                // Template and site hold up to 128 characters, the serialized parameters have no
                // length limit, and the duplicate flag is one character.
                _WriteEvent.Parameters.Add("@template", SqlDbType.NVarChar, 128);
                _WriteEvent.Parameters.Add("@site", SqlDbType.NVarChar, 128);
                _WriteEvent.Parameters.Add("@parameters", SqlDbType.NVarChar);
                _WriteEvent.Parameters.Add("@duplicate", SqlDbType.Char, 1);
                _WriteEvent.Parameters.Add("@template_id", SqlDbType.Int);
                #endregion
            }
        }

        #endregion

        #region Static Helpers

        /// <summary>
        /// Trims the code and compares it ignoring case, so " y " maps to AllSent. Null, empty, "N"
        /// or any unknown letter maps to NotProcessed.
        /// </summary>
        public static BXMailerEventStatus CharToStatus(string ch)
        {
            if (String.IsNullOrEmpty(ch))
                return BXMailerEventStatus.NotProcessed;

            if (ch.Trim().Equals("Y", StringComparison.CurrentCultureIgnoreCase))
                return BXMailerEventStatus.AllSent;

            if (ch.Trim().Equals("F", StringComparison.CurrentCultureIgnoreCase))
                return BXMailerEventStatus.NoneSent;

            if (ch.Trim().Equals("P", StringComparison.CurrentCultureIgnoreCase))
                return BXMailerEventStatus.SomeSent;

            if (ch.Trim().Equals("O", StringComparison.CurrentCultureIgnoreCase))
                return BXMailerEventStatus.NoTemplate;

            return BXMailerEventStatus.NotProcessed;
        }

        /// <summary>
        /// Inverse of CharToStatus. Every value not listed, including NotProcessed, becomes "N",
        /// which CharToStatus reads back as NotProcessed.
        /// </summary>
        public static string StatusToChar(BXMailerEventStatus s)
        {
            switch (s)
            {
                case BXMailerEventStatus.AllSent:
                    return "Y";
                case BXMailerEventStatus.NoneSent:
                    return "F";
                case BXMailerEventStatus.SomeSent:
                    return "P";
                case BXMailerEventStatus.NoTemplate:
                    return "O";
                default:
                    return "N";
            }
        }

        #endregion

        public BXMailerEvent()
        {
            CreateSqlClasses();
        }

        public NameValueCollection Parameters
        {
            get
            {
                return _Parameters;
            }
        }

        public string Template
        {
            get
            {
                return _TemplateName;
            }
            set
            {
                // Normalizes the name, so " New_User " is stored as "new_user" and null as "". The
                // getter therefore never returns null.
                _TemplateName= String.IsNullOrEmpty(value)? "": value.Trim().ToLower();
            }
        }

        public string Site
        {
            get
            {
                return _SiteName;
            }
            set
            {
                // Stored as given. Null is accepted here, but Send rejects it, while an empty
                // string passes.
                _SiteName = value;
            }
        }

        public bool SendDuplicate
        {
            get
            {
                return _Duplicate;
            }
            set
            {
                _Duplicate = value;
            }
        }

        public int TemplateId
        {
            get
            {
                return _TemplateId;
            }
            set
            {
                _TemplateId = value;
            }
        }

        private static object _Lock = new object();

        public void Send()
        {
            if (_TemplateName == null)
                _TemplateName = string.Empty;
            // Throws before any parameter is touched or any row is written.
            if (_SiteName == null)
                throw new MissingFieldException("'Site' field should be initialized.");

            // The shared command is filled and then executed as one step. Without the lock, two
            // concurrent Sends could mix their values in one row.
            lock (_Lock)
            {
                CreateSqlClasses();
                _WriteEvent.Parameters["@template"].Value = _TemplateName;
                _WriteEvent.Parameters["@site"].Value = _SiteName;
                // AllKeys lists each distinct key once, and the indexer joins repeated values with
                // commas. For example, "to" added twice with "a" and "b" is stored as "a,b".
                // Dictionary.Add requires every key to be non-null.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                foreach (string key in _Parameters.AllKeys)
                {
                    dic.Add(key, _Parameters[key]);
                }
                _WriteEvent.Parameters["@parameters"].Value = BXSerializer.Serialize(dic);
                _WriteEvent.Parameters["@duplicate"].Value = _Duplicate.BoolToChar();
                // An unset TemplateId is written as 0.
                _WriteEvent.Parameters["@template_id"].Value = _TemplateId;
                _WriteEvent.ExecuteNonQuery();
            }
            // Runs after the insert has executed and outside the lock, so mailer processing does
            // not block other senders.
            BXMailer.Check();
        }
    }
}
