/*
 * Holds an on/off flag with unread and read counts, fixed at construction because the setters are
 * private, and formats them as one line such as "On, unread VM: 2, read VM: 5".
 */
using System;

namespace Tordalor.ExchMwi
{
    public class ExchMwiInfo
    {
        public Boolean MwiOn { get; private set; }
        public int UnreadVm { get; private set; }
        public int ReadVm { get; private set; }

        public ExchMwiInfo(Boolean mwiOn, int unreadVm, int readVm)
        {
            MwiOn = mwiOn;
            UnreadVm = unreadVm;
            ReadVm = readVm;
        }

        public override string ToString()
        {
            return String.Format("{0}, unread VM: {1}, read VM: {2}", MwiOn ? "On": "Off", UnreadVm, ReadVm);
        }
    }
}
