/*
 * Carries two directory paths, each written as an attribute, in the response's TordalorSwitchPaths
 * element.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TordalorHttpCfg
{
    [Serializable]
    public class FsPaths
    {
        [XmlAttribute("rootDir", Form = XmlSchemaForm.Unqualified)]
        public String RootDir;

        [XmlAttribute("usersDir", Form = XmlSchemaForm.Unqualified)]
        public String UsersDir;
    }
}
