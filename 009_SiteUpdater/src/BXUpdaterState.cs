using System;

namespace SiteUpdater
{
	/// <summary>
	/// BXUpdaterState represents the information contained in the xml file that stores the site's update state.
	/// </summary>
	public class BXUpdaterState
	{
		#region Fields

        /// <summary>
        /// These defaults describe an idle updater whose last phase is complete with no failures. A
        /// blank manifest returned by Load reports exactly this.
        /// </summary>
        private BXUpdaterPhasesType type = BXUpdaterPhasesType.Idle;
        private BXUpdaterPhases phase = BXUpdaterPhases.Complete;
		private bool updateFailureEncoutered = false;
		private int updateFailureCount = 0;
        /// <summary>
        /// Empty strings rather than null, so an unset source or destination is written as an empty
        /// element.
        /// </summary>
        private string downloadSource = "";
        private string downloadDestination = "";

		#endregion

		#region Properties

        /// <summary>
        /// The update type describes the type of update or whether the current object state
        /// represents an idle updater state.
        /// </summary>
		public BXUpdaterPhasesType Type
		{
            get { return this.type; }
            set { this.type = value; }
		}

        /// <summary>
        /// The update phase describes which phase in the update process the updater is at. The phase
        /// metadata is used to resume the update process.
        /// </summary>
		public BXUpdaterPhases Phase
		{
			get { return this.phase; }
			set { this.phase = value; }
		}

		public bool UpdateFailureEncoutered
		{
			get { return this.updateFailureEncoutered; }
			set { this.updateFailureEncoutered = value; }
		}
		/// <summary>
		/// No range check is made here. ReadXml stores 0 when the saved text is not a valid
		/// integer.
		/// </summary>
		public int UpdateFailureCount
		{
			get { return this.updateFailureCount; }
			set { this.updateFailureCount = value; }
		}
		
		public string DownloadSource
		{
			get { return this.downloadSource; }
			set { this.downloadSource = value; }
		}
		public string DownloadDestination
		{
			get { return this.downloadDestination; }
			set { this.downloadDestination = value; }
		}

		#endregion
	}
}
