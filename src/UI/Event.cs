/*
 * Records one UI log entry with an icon, type, name, and old and new paths. It is stamped with
 * local time when built and can describe its age in words.
 */
using System;
using System.Globalization;
using System.Drawing;

namespace Norvinix.UI
{
    public class Event
    {
        public string Time { get; private set; } = "";
        public DateTime Timestamp { get; private set; }
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string NewPath { get; set; } = "";
        public string OldPath { get; set; } = "";
        public Image Icon { get; private set; }
        public Event(Image icon, string type, string name, string newpath, string oldpath)
        {
            Timestamp = DateTime.Now;
            // The invariant culture and 24-hour pattern give a form such as "14:05:09" whatever
            // the user's locale.
            Time = Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            Icon = icon;
            Type = type;
            Name = name;
            NewPath = newpath;
            OldPath = oldpath;
        }
        /// <summary>
        /// Recomputed from DateTime.Now on each read and truncated to whole units: 50 hours gives
        /// "2 days ago", 30 hours "1 day ago", 90 minutes "an hour ago", and 59 seconds "just now".
        /// </summary>
        public string When
        {
            get
            {
                var diff = DateTime.Now - Timestamp;
                double days = diff.TotalDays;
                if (days >= 2) return $"{(int)days} days ago";
                if (days >= 1) return $"{(int)days} day ago";
                double hours = diff.TotalHours;
                if (hours >= 2) return $"{(int)hours} hours ago";
                if (hours >= 1) return "an hour ago";
                double minutes = diff.TotalMinutes;
                if (minutes >= 2) return $"{(int)minutes} minutes ago";
                if (minutes >= 1) return "a minute ago";
                return "just now";
            }
        }
    }
}
