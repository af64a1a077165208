using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace STOPEPAsynchPlugin
{
    /// <summary>
    /// Summary task usage for an application
    /// </summary>
    [Serializable()]
    class AccumulatedTaskUsage : ISerializable
    {
        /// <summary>
        /// The date that this accumulator was last sent successfully.
        /// </summary>
        DateTime _lastSent;

        /// <summary>
        /// Number of time this task was seen
        /// </summary>
        Dictionary<TaskIdentifier, int> _uses;

        /// <summary>
        /// Randomized days until next
        /// </summary>
        private int _daysUntilNextSend;

        //Ids for serializing the plugin
        [NonSerialized()]
        private const string lastSentID = "LastSent";
        [NonSerialized()]
        private const string usesID = "Uses";
        [NonSerialized()]
        private const string daysUntilNextSendID = "DaysUntilNextSend";

        /// <summary>
        /// Date the accumulated usage was last sent
        /// </summary>
        public DateTime LastSent
        {
            get { return _lastSent; }
            set { _lastSent = value; }
        }

        /// <summary>
        /// The number of uses for each task recorded
        /// </summary>
        public Dictionary<TaskIdentifier, int> Uses
        {
            get { return _uses; }
        }

        /// <summary>
        /// Number of days until the next send for this user.
        /// </summary>
        public int DaysUntilNextSend
        {
            get { return _daysUntilNextSend; }
            set { _daysUntilNextSend = value; }
        }

        /// <summary>
        /// Force DaysuntilNextSend calculated again.
        /// </summary>
        public void ResetDaysUntilNextSend()
        {
            // Seeded from the clock, so two calls within one tick yield the same interval.
            Random r = new Random((int)DateTime.Now.Ticks); //seed random with current time
         
            // Gives a value from 15 - 6 = 9 to 19 - 0 = 19 days; for example, Next returning 2 on
            // a Wednesday (3) gives 17 - 3 = 14.
            _daysUntilNextSend = ((r.Next(5) + 15) - (int)DateTime.Now.DayOfWeek );

        }

        /// <summary>
        /// Default constructor, initializes the structure
        /// </summary>
        public AccumulatedTaskUsage()
        {
            // MinValue marks "never sent"; SupplementData replaces it with the time of the first
            // recorded use.
            _lastSent = DateTime.MinValue;
            _uses = new Dictionary<TaskIdentifier, int>();
            ResetDaysUntilNextSend();            
        }

        /// <summary>
        /// Default constructor to satisfy serialization requirements
        /// </summary>
        /// <param name="info">Serliazation info</param>
        /// <param name="ctxt">streaming context</param>
        public AccumulatedTaskUsage(SerializationInfo info, StreamingContext ctxt)
        {
            this.LastSent = (DateTime)info.GetValue(lastSentID, typeof(DateTime));
            // Reads the dictionary that GetObjectData stored under usesID; the names must stay in
            // step with the writer.
            this._uses = (Dictionary<TaskIdentifier, int>)info.GetValue(usesID, typeof(Dictionary<TaskIdentifier, int>));
            this.DaysUntilNextSend = (int)info.GetValue(daysUntilNextSendID, typeof(int));
        }

        /// <summary>
        /// Serialization Data methods
        /// </summary>
        public void GetObjectData(SerializationInfo info,
        StreamingContext context)
        {
            info.AddValue(lastSentID, this._lastSent);
            // The dictionary is stored whole, so its comparer and key-value array must be in the
            // binder's allowed list.
            info.AddValue(usesID, _uses);
            info.AddValue(daysUntilNextSendID, _daysUntilNextSend);
        }
    }
}
