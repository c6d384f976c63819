/*
 * Event argument that carries an old and a new BackToBackState. Both values are fixed when it is
 * constructed and can be read only from inside the assembly.
 */
using System;

namespace BackToBack
{
    public class BackToBackStateChangedEventArgs : EventArgs
    {
        private readonly BackToBackState _oldState;
        private readonly BackToBackState _newState;

        internal BackToBackStateChangedEventArgs(BackToBackState oldState, BackToBackState newState)
        {
            _oldState = oldState;
            _newState = newState;
        }

        internal BackToBackState OldState { get { return _oldState; } }
        internal BackToBackState NewState { get { return _newState; } }
    }
}
