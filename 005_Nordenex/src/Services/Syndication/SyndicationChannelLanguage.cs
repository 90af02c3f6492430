/*
 * Two RSS 2.0 channel elements that write themselves through an XmlWriter: a set of days written
 * as skipDays, and an item enclosure written as one element with url, length and type attributes.
 */
using System;
using System.Xml;


namespace Nordenex.Services.Syndication
{
	public class BXRss20ChannelSkipDays : BXSyndicationElement
	{

		private System.Collections.Generic.List<DayOfWeek> _days;

		public System.Collections.Generic.IList<DayOfWeek> Days
		{
			// The wrapper is read-only for callers but views the live list, so later AddDay and
			// RemoveDay calls show through.
			get { return new System.Collections.ObjectModel.ReadOnlyCollection<DayOfWeek>( InrernalDays ); }
		}

		private System.Collections.Generic.IList<DayOfWeek> InrernalDays
		{
			// The list is created lazily on first access, so reading Days never returns null.
			get { return _days ?? (_days = new System.Collections.Generic.List<DayOfWeek>()); }
		}

		public void AddDay( DayOfWeek day )
		{
			// Duplicates are ignored, so each day is written at most once.
			if ( !InrernalDays.Contains( day ) )
				InrernalDays.Add( day );
		}

		public void RemoveDay(DayOfWeek day)
		{
			InrernalDays.Remove( day );
		}

		public override void SaveToXml(XmlWriter writer)
		{
			if ( writer == null ) throw new ArgumentNullException( "writer" );

			System.Collections.Generic.IList<DayOfWeek> days = InrernalDays;
			// With no days, no skipDays element is written at all.
			if ( days.Count == 0 )
				return;

			writer.WriteStartElement( "skipDays" );
			foreach (DayOfWeek day in days)
				writer.WriteElementString( "day", day.ToString( "G" ) );
			writer.WriteEndElement();
		}
	}

	public class BXRss20ChannelItemEnclosure : BXSyndicationElement
	{
		private int _length;
		private string _url = string.Empty;
		private string _type = string.Empty;
		public int Length
		{
			get { return _length; }
			set
			{
				// Only negative values are rejected; zero is accepted.
				if ( value < 0 )
					throw new ArgumentOutOfRangeException( "value", "Width value must be greater than zero!" );
				_length = value; 
			}
		}

		public string Url
		{
			get { return _url; }
			set { _url = value; }
		}

		public string Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public override void SaveToXml( XmlWriter writer )
		{
			if ( writer == null ) throw new ArgumentNullException( "writer" );

			// All three attributes are always written, even when url or type is empty.
			writer.WriteStartElement( "enclosure" );
			writer.WriteAttributeString( "url", _url );
			writer.WriteAttributeString( "length", _length.ToString() );
			writer.WriteAttributeString( "type", _type );
			writer.WriteEndElement();
		}
	}
}
