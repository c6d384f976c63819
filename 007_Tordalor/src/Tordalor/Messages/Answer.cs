/*
 * Holds a destination URI for an answer and the string names of the hand-over and intercept
 * message types.
 */
namespace Tordalor.Messages
{
    public class Answer
    {
        private string _dest;

        public string DestinationUri
        {
            get { return _dest; }
        }

        public Answer(string dest)
        {
            _dest = dest;
        }
    }

    public class MessageTypes
    {
        public const string TordalorHandOver = "HandOverCall";
        public const string TordalorIntercept = "InterceptCall";
    }
}
