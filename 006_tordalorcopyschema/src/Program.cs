/*
 * Starts the application: creates the form, fills its address boxes from -source and -dest
 * arguments, then either shows the form or, with -auto, runs the copy once without a message loop.
 */
using System;
using System.Windows.Forms;

namespace tordalor_copy_schema
{
    static class Program
    {
        static bool autoRun;

        /// <summary>
        /// Each value flag consumes the next argument. A value flag in last place returns false at
        /// once, so later arguments are not read. Unknown arguments are skipped, and the -pass
        /// value is read but discarded. For example, "-source host1 -auto" sets the source box and
        /// autoRun.
        /// </summary>
        static bool pars_arg(string[] args, ref Form1 f)
        {

            int narg = args.Length;
            for (int i = 0; i < narg; i++ )
            {   
                if ( args[i] == "-source")
                {
                    i++;
                    if (i >= narg)
                    {
                        return false;
                    }
                    string source = args[i];
                    f.set_source(source);
                    
                }
                else if (args[i] == "-dest")
                {
                    i++;
                    if (i >= narg)
                    {
                        return false;
                    }
                    string des = args[i];
                    f.set_dest(des);
                   
                }
                else if (args[i] == "-pass")
                {
                    i++;
                    if (i >= narg)
                    {
                        return false;
                    }
                    // not using now
                    String password = args[i];
                   
                }
                else if (args[i] == "-auto")
                {
                    autoRun = true;
                }
            }
            return true;

        }

        
        [STAThread]
        static void Main(string[] args)
        {
            autoRun = false;
            Application.SetCompatibleTextRenderingDefault(false);
            
            Form1 f1 = new Form1();
 
            pars_arg(args, ref f1);
             
             // In auto mode the form is never shown, yet run_copy still reads its controls and
             // reports errors through message boxes.
             if(!autoRun)
             {
                 Application.EnableVisualStyles();
                 Application.Run(f1);
             }
             else
             {
                f1.run_copy();
             }

      
           
        }
    }
}
