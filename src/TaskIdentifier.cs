using System;
using System.Runtime.Serialization;

namespace STOPEPAsynchPlugin
{
    /// <summary>
    /// Identification for a task within an application
    /// </summary>
    [Serializable()]
    class TaskIdentifier : ISerializable,IEquatable<TaskIdentifier>
    {
        //Ids for serializing the TaskIdentifier
        [NonSerialized()]
        private const string applicationID = "Application";

        [NonSerialized()]
        private const string taskID = "Task";

        /// <summary>
        /// Name of the application, previous version or CD number.
        /// </summary>
        string _application;       
        
        /// <summary>
        /// Name of the task being done
        /// </summary>
        string _task;

        /// <summary>
        /// Value of the Application
        /// </summary>
        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        /// <summary>
        /// Value of the Task
        /// </summary>
        public string Task
        {
            get { return _task; }
            set { _task = value; }
        }

        /// <summary>
        /// Default constructor to satisfy serialization requirements
        /// </summary>
        /// <param name="info">Serliazation info</param>
        /// <param name="ctxt">streaming context</param>
        public TaskIdentifier(SerializationInfo info, StreamingContext ctxt)
        {
            // The keys must match the names written in GetObjectData, or files saved earlier can
            // no longer be read.
            this.Application = (String)info.GetValue(applicationID, typeof(string));
            this.Task = (String)info.GetValue(taskID, typeof(string));
        }

        /// <summary>
        /// Construct a task identifier from the given values
        /// </summary>
        /// <param name="application">The application identifier</param>
        /// <param name="task">the task identifier</param>
        public TaskIdentifier(string application, string task)
        {
            this.Application = application;
            this.Task = task;
        }

        /// <summary>
        /// Serialization Data methods
        /// </summary>
        public void GetObjectData(SerializationInfo info,
        StreamingContext context)
        {
            // These two names are the whole stored form; renaming a constant breaks reading
            // existing files.
            info.AddValue(applicationID, this.Application);
            info.AddValue(taskID, this.Task);
        }

        /// <summary>
        /// Get a message digest of this element
        /// </summary>
        public override int GetHashCode()
        {
            // Equal identifiers give equal hashes, so they share one entry in the usage
            // dictionary; a null Application or Task throws here.
            return Application.GetHashCode() ^ Task.GetHashCode();
        }

        /// <summary>
        /// Is this the same as the other object
        /// </summary>
        /// <param name="other">other object to compare with</param>
        /// <returns>True if compatible, false otherwise</returns>
        public bool Equals(TaskIdentifier other)
        {
            // Compares with ordinal, case-sensitive string equality, so "Bid" and "bid" are
            // counted as different tasks.
            return other.Application.Equals(this.Application) && other.Task.Equals(this.Task);
        }
    }
}
