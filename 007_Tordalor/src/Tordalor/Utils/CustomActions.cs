/*
 * Three read-only holders, each pairing a CustomDialTranslator with a flag that says whether to
 * use the media relay. PrefixAction ties them to a dial prefix, and CustomAnswer adds a
 * destination string.
 */
using Microsoft.Rtc.Signaling;

namespace Tordalor.Utils
{
    /// <summary>
    /// Every value is set once in the constructor and exposed only through getters, so instances
    /// can be shared without copying.
    /// </summary>
    class CustomDialAction
    {
        private CustomDialTranslator _translator;
        bool _useMediaRelay;
        public CustomDialTranslator Translator { get { return _translator; } }
        public bool UseMediaRelay { get { return _useMediaRelay; } }

        public CustomDialAction(CustomDialTranslator translator, bool useMediaRelay)
        {
            _translator = translator;
            _useMediaRelay = useMediaRelay;                    
        }

    }

    /// <summary>
    /// Stores the prefix exactly as given. Any matching against dialed numbers is up to the
    /// callers.
    /// </summary>
    class PrefixAction
    {
        private string _prefix;
        private CustomDialTranslator _action;
        private bool _useMediaRelay;
        public PrefixAction(string prefix, CustomDialTranslator action, bool useMediaRelay)
        {
            _prefix = prefix;
            _action = action;
            _useMediaRelay = useMediaRelay;
        }

        public string Prefix { get { return _prefix; } }
        public CustomDialTranslator Action { get { return _action; } }
        public bool UseMediaRelay { get { return _useMediaRelay; } }

    }

    /// <summary>
    /// Dest is stored as passed, and null is accepted.
    /// </summary>
    class CustomAnswer
    {
        private CustomDialTranslator _handler;
        private string _dest;
        bool _useMediaRelay;

        public CustomAnswer(CustomDialTranslator handler, string dest, bool useMediaRelay)
        {
            _handler = handler;
            _dest = dest;
            _useMediaRelay = useMediaRelay;
        }

        public CustomDialTranslator Handler { get { return _handler; } }
        public string Dest { get { return _dest; } }
        public bool UseMediaRelay { get { return _useMediaRelay; } }

    }
}
