/*
 * Result of a RunFile call, written as attributes of the runFile element. Id and Key identify an
 * asynchronous run for a later stop. ExitCode, Stdout and Stderr come from a synchronous run, and
 * Stop fills only the two output fields.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TordalorHttpCfg
{
    [Serializable]
    public class RunResult
    {
        [XmlAttribute("id", Form = XmlSchemaForm.Unqualified)]
        public Int32 Id;

        [XmlAttribute("key", Form = XmlSchemaForm.Unqualified)]
        public string Key;

        [XmlAttribute("stdout", Form = XmlSchemaForm.Unqualified)]
        public string Stdout;

        [XmlAttribute("stderr", Form = XmlSchemaForm.Unqualified)]
        public string Stderr;

        [XmlAttribute("exitCode", Form = XmlSchemaForm.Unqualified)]
        public Int32 ExitCode;
    }
}
