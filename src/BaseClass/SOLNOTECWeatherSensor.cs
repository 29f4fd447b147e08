/*
 * A plain settable record for one weather sensor: identity, kind, presence, temperature, humidity,
 * a generic value and a wet flag, each a property over a backing field, with ToString putting them
 * all on one diagnostic line.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECWeatherSensor
    {
        string _id = string.Empty;
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }
        string _name = string.Empty;
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }
        SOLNOTECWeatherSensorKind _kind;
        public SOLNOTECWeatherSensorKind kind
        {
            get { return _kind; }
            set { _kind = value; }
        }
        bool _isPresent;
        public bool isPresent
        {
            get { return _isPresent; }
            set { _isPresent = value; }
        }
        double _temperature;
        public double temperature
        {
            get { return _temperature; }
            set { _temperature = value; }
        }
        /// <summary>
        /// Starts at -1 rather than 0, so an instance whose humidity was never assigned shows
        /// Humidity -1 in ToString.
        /// </summary>
        long _humidity = -1;
        public long humidity
        {
            get { return _humidity; }
            set { _humidity = value; }
        }
        double _value;
        public double value
        {
            get { return _value; }
            set { _value = value; }
        }
        bool _isWet;
        public bool isWet
        {
            get { return _isWet; }
            set { _isWet = value; }
        }
        public override string ToString()
        {
            // Temperature prints with one decimal (21.46 shows as 21.5); the presence slot is
            // empty for a present sensor and "NOT PRESENT" otherwise.
            return string.Format("ID {0}, Name {1}, Kind {2} {3}, Temperature {4:f1}, Humidity {5}, Value {6}, IsWet {7}", id, name, kind, isPresent ? string.Empty : "NOT PRESENT", temperature, humidity, value, isWet);
        }
    }
}
