/*
 * Event argument that carries one UserEndpointSettings, set by the constructor and exposed as
 * read-only.
 */
using System;

using Microsoft.Rtc.Collaboration;

namespace Tordalor.Recovery
{
    public class SetUserEndpointSettingsArgs : EventArgs
    {
        private UserEndpointSettings _userEndpointSettings;
        public UserEndpointSettings UserEndpointSettings { get { return _userEndpointSettings; } }

        public SetUserEndpointSettingsArgs(UserEndpointSettings userEndpointSettings)
        {
            _userEndpointSettings = userEndpointSettings;
        }
    }
}
