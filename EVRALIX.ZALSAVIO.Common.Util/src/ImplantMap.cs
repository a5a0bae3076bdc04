/*
 * Holds a description, a message of any type and two unsigned bounds as plain settable properties,
 * with no logic linking them.
 */
using System.Linq;


namespace EVRALIX.ZALSAVIO.Common.Util
{
    public class ImplantMap
    {
        public ImplantMap()
        {

        }


        private string description;
        private object message;
        private uint from;
        private uint to;
        public string Description { get { return description; } set { description = value; } }
        public object Message { get { return message; } set { message = value; } }
        /// <summary>
        /// Setters store values as given, and nothing compares From with To.
        /// </summary>
        public uint From { get { return from; } set { from = value; } }
        public uint To { get { return to; } set { to = value; } }
    }
}
