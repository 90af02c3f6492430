/*
 * Typed entity collection for mailer templates, tying the template entity, this collection and its
 * scheme together.
 */
using Nordenex.DataLayer;

namespace Nordenex.Services
{
	public class BXMailerTemplateCollection : Nordenex.DataLayer.BXEntityCollection<Nordenex.Services.BXMailerTemplate, Nordenex.Services.BXMailerTemplateCollection, Nordenex.Services.BXMailerTemplate.Scheme>
	{
		public BXMailerTemplateCollection()
		{
		}
	}
}
