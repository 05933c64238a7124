/*
 * Defines the stored calendar account settings and a timeline that keeps them serialized in its
 * text data. The timeline exposes that text through a lazily created serializer and reads or
 * replaces the nested settings object through the same serializer. On first access it creates an
 * empty settings object, so callers never get null.
 */
using System;
using Oblatix.CyveTor.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Serializable]
    public class ExchangeCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }
        public string ExchangeCalendarId { get; set; }

        /// <summary>
        /// Marked to be skipped by XmlSerializer.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Url { get; set; }
    }

    [Serializable]
    public class ExchangeCalendarTextData
    {
        private ExchangeCalendar _exchangeCalendar;

        public ExchangeCalendar ExchangeCalendar
        {
            get { return _exchangeCalendar; }
            set { _exchangeCalendar = value; }
        }
    }

    public class ExchangeCalendarTimeline : Timeline
    {
        #region Text data serialization

        private TextDataSerializer<ExchangeCalendarTextData> _textDataSerializer;

        private TextDataSerializer<ExchangeCalendarTextData> TextDataSerializer
        {
            // Created on first use, and TextData and ExchangeCalendar both go through this one
            // instance.
            get { return _textDataSerializer ?? (_textDataSerializer = new TextDataSerializer<ExchangeCalendarTextData>()); }
        }

        public override string TextData
        {
            get { return TextDataSerializer.TextData; }
            set { TextDataSerializer.TextData = value; }
        }

        #endregion

        public ExchangeCalendar ExchangeCalendar
        {
            // When no settings exist yet, a new empty object is assigned through the setter below
            // and then returned.
            get { return TextDataSerializer.Data.ExchangeCalendar ?? (ExchangeCalendar = new ExchangeCalendar()); }
            set
            {
                // The check compares the stored object with value by reference, not by content.
                TextDataSerializer.SetValue(
                    () => TextDataSerializer.Data.ExchangeCalendar == value,
                    () => TextDataSerializer.Data.ExchangeCalendar = value);
            }
        }

        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
