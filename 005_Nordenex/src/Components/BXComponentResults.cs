/*
 * Copies chosen entries of a parameter bag into a new results bag. Values that implement
 * ICloneable are cloned, so the caller can change the result without touching the source.
 */
using System;
using Nordenex.DataTypes;
using Nordenex.Diagnostics;
using Nordenex.Configuration;
using Nordenex.IO;
using System.Security;
using Nordenex.Components.Editor;

namespace Nordenex.Components {
	public class BXComponentResults : BXParamsBag<object> {

		public BXComponentResults Extract(params string[] keys) {
			BXComponentResults results = new BXComponentResults();

			if (keys.Length > 0) {
				foreach (string key in keys) {
					// Keys that are not in this bag are skipped, so the result holds only keys
					// that exist here.
					if (ContainsKey(key)) {
						Clone(results, key);
					}
				}
			} else {
				foreach (string key in keys) {
					Clone(results, key);
				}
			}

			return results;
		}

		private void Clone(BXComponentResults results, string key) {
			if (this[key] is ICloneable) {
				results[key] = ((ICloneable)this[key]).Clone();
			} else {
				results[key] = this[key];
			}
		}
	}

}
