/*
 * Supplies a no-op upgrade policy for the subscription database: no upgrade is needed, Upgrade
 * does nothing and existing files are kept.
 */
using NLog;
using System.Data.SQLite;

namespace Tordalor.Blf
{
    class DbVersionUpgrade_SipSubscribeDB : DbVersionUpgrade
    {
        public override bool IsNeedUpgradeVersion()
        {
            return false;
        }


        public override void Upgrade(SQLiteCommand cmd)
        {
        }


        public override bool IsDeleteExistingFile()
        {
            return false;
        }

    }
}
