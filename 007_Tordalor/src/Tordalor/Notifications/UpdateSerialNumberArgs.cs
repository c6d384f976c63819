/*
 * Event arguments carrying a contact list serial number, fixed at construction because its setter
 * is private.
 */
using System;

namespace Tordalor.Notifications
{
    public class UpdateSerialNumberArgs : EventArgs
    {
        public UpdateSerialNumberArgs(int serialNum)
        {
            this.ContactListSerialNum = serialNum;
        }

        public int ContactListSerialNum
        {
            get;
            private set;
        }
    }

}
