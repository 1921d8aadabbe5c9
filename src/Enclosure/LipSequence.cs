namespace NavAnalysis.Enclosure
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    /// <summary>
    /// LIP Event.
    /// </summary>
    internal class LipSequence
    {
        #region Members

        /// <summary>
        /// Loop.
        /// </summary>
        private readonly int _loop;

        /// <summary>
        /// Slot.
        /// </summary>
        private readonly string _slot;

        /// <summary>
        /// Shelf value can be numeric depending on how events are stored in the database.
        /// This object will be cast to determine if it's int or string.
        /// </summary>
        private readonly object _shelf;

        /// <summary>
        /// Event.
        /// </summary>
        private readonly string _event;

        /// <summary>
        /// Date/Time is the date time stamp in local time.
        /// </summary>
        private readonly DateTime _dt;

        /// <summary>
        /// Index.
        /// </summary>
        private readonly int _index;

        /// <summary>
        /// Name.
        /// </summary>
        private string _name;

        /// <summary>
        /// Meaning.
        /// </summary>
        private readonly string _meaning;

        /// <summary>
        /// Ticks.
        /// </summary>
        private readonly long _ticks;

        /// <summary>
        /// Loop port name. This is a concatenated Loop and Slot.
        /// This concatentated values are used for LipSequenceList key indices.
        /// </summary>
        private string _loopPortName;

        /// <summary>
        /// Determines if the shelf data is numeric.
        /// </summary>
        private static bool _isShelfNumeric;

        #endregion

        #region Public Variables

        /// <summary>
        /// List of column names.
        /// </summary>
        public static readonly string[] ColumnName = new[]
        {
            "Loop/Port",
            "Lip Sequence",
            "Shelf",
            "Event",
            "Date/Time",
            "Index",
            "Meaning"
        };

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LipSequence"/> class.
        /// </summary>
        /// <param name="reader">
        /// LIP query result.
        /// </param>
        /// <param name="hasTicks">
        /// Flag that determines if the datareader contains ticks field.
        /// </param>
        public LipSequence(IDataRecord reader, bool hasTicks)
        {
            int loop;
            // A Loop value that does not parse as an integer defaults to loop 1.
            this._loop = int.TryParse(reader["Loop"].ToString(), out loop) ? loop : 1;
            this._slot = (string)reader["Slot"];
            // The key is the loop number followed by the slot text, e.g. loop 1 and slot "A" give
            // "1A".
            this._loopPortName = string.Format("{0}{1}", this._loop, this._slot);

            // Shelf values can be very different depending on the version of gyro and
            // it's database. The values can be numeric or alphabetic.
            if (reader["Shelf"].GetType() == typeof(DBNull))
            {
                this._shelf = 0;
                _isShelfNumeric = true;
            }
            else if (reader["Shelf"].GetType() == typeof(string))
            {
                _isShelfNumeric = false;
                // A string value is formatted unchanged by {0:X2} and only upper-cased, so it must
                // already hold hex digits for the Shelf property to parse it.
                this._shelf = string.Format("{0:X2}", reader["Shelf"]).ToUpper();
            }
            else
            {
                _isShelfNumeric = true;
                this._shelf = (int)reader["Shelf"];
            }

            this._event = (string)reader["Event"];
            this._dt = (DateTime)reader["Date/Time"];
            this._index = (int)reader["Index"];
            this._meaning = (string)reader["Meaning"];
            this._ticks = hasTicks ? (long)(double)reader["Date/Time Ticks"] : ((DateTime)reader["Date/Time"]).Ticks;

            // Set name of LipSequence appropriately.
            if (this._event.IndexOf(LipSequenceAnalysis.LipStart, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                // Only start events get a name, the tick count, which IsLipSequenceGroup copies to
                // every later event of the same sequence.
                this._name = string.Format("{0}", this._ticks);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the LIP event's shelf number.
        /// </summary>
        public int Shelf
        {
            get
            {
                if (this._shelf is int)
                {
                    return (int)this._shelf;
                }

                // Non-numeric shelves are parsed as hex, e.g. "1F" gives 31.
                return Convert.ToInt32((string)this._shelf, 16);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the shelf number is numeric or not.
        /// </summary>
        public static bool IsShelfNumeric
        {
            get
            {
                return _isShelfNumeric;
            }
        }

        /// <summary>
        /// Gets the LIP event's timestamp.
        /// </summary>
        public long Ticks
        {
            get
            {
                return this._ticks;
            }
        }

        /// <summary>
        /// Gets the LIP event's type.
        /// </summary>
        public string Event
        {
            get
            {
                return this._event;
            }
        }

        /// <summary>
        /// Gets the LIP event's timestamp.
        /// </summary>
        public DateTime StartDateTime
        {
            get
            {
                return this._dt;
            }
        }

        /// <summary>
        /// Gets or sets the LIP event's name.
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        /// <summary>
        /// Gets or sets the LIP event's loop/port name.
        /// </summary>
        public string LoopPortName
        {
            get
            {
                return this._loopPortName;
            }

            set
            {
                this._loopPortName = value;
            }
        }

        /// <summary>
        /// Gets the LIP event's file index.
        /// </summary>
        public int Index
        {
            get
            {
                return this._index;
            }
        }

        #endregion

        /// <summary>
        /// Gets the LIP event items for display purposes.
        /// </summary>
        /// <returns>
        /// Array of objects.
        /// </returns>
        public object[] GetItems()
        {
            return new object[]
            {
                this.LoopPortName,
                this._name,
                this._shelf,
                this._event,
                this._dt,
                this._index,
                this._meaning
            };
        }

        /// <summary>
        /// Determines if the shelf data parameters are the same for LIP sequence.
        /// Basically checks the shelf data.
        /// </summary>
        /// <param name="lipEvent">
        /// LIP event.
        /// </param>
        /// <returns>
        /// True if LIP sequence to be added. False otherwise.
        /// </returns>
        public bool IsLipSequenceGroup(LipSequence lipEvent)
        {
            // Check if shelf, loop and slot are the same.
            if (lipEvent._slot == this._slot && lipEvent._loop == this._loop)
            {
                // Each event's own shelf kind is checked before casting; mixed kinds never match.
                if (this._shelf is int && lipEvent._shelf is int && (int)lipEvent._shelf == (int)this._shelf)
                {
                    // A matching event takes this sequence's name, so all members share the start
                    // event's name.
                    lipEvent._name = this._name;
                    return true;
                }

                if (this._shelf is string && lipEvent._shelf is string && (string)lipEvent._shelf == (string)this._shelf)
                {
                    lipEvent._name = this._name;
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// LIP Sequence.
    /// </summary>
    internal class LipSequenceList : System.Collections.Generic.List<LipSequence>
    {
        /// <summary>
        /// Name of the LIP Sequence.
        /// </summary>
        private string _name;

        /// <summary>
        /// Gets the name of the LIP sequence.
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }
        }

        /// <summary>
        /// Adds the specified LIP sequence.
        /// </summary>
        /// <param name="lipSequence">
        /// The LIP sequence to be added.
        /// </param>
        public new void Add(LipSequence lipSequence)
        {
            if (lipSequence.Event.IndexOf(LipSequenceAnalysis.LipStart, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                // The list's name comes from its start event's index, replacing any name set by an
                // earlier start.
                this._name = lipSequence.Index.ToString();
            }

            base.Add(lipSequence);
        }
    }
}
