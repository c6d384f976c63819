/*
 * Windows form that copies a Sync Framework scope from a source SQL Server database to a new
 * database on a destination server, and can also delete that destination database. A copy runs
 * these steps in order, stopping at the first one that fails: build a provider for the source,
 * read the scope description, create the database, login and user on the destination as SA, and
 * build a provider for the destination. It then provisions the scope there from table descriptions
 * read off the source and synchronizes the two providers. The steps share the address and
 * credential fields, and each reports progress through print_status into the status list box.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.Data.SqlClient;


using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;




namespace tordalor_copy_schema
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set by run_copy to "address\instance" from the source text boxes.
        /// </summary>
        string m_source_address;
        /// <summary>
        /// Starts as the host's own DNS address or loopback, and run_copy replaces it with
        /// "address\instance" before any destination work.
        /// </summary>
        string m_dest_address;
        /// <summary>
        /// The database name and the SQL login both use this same name, and prepare_destiniation
        /// and run_clean also write it into their SQL text, so changing only this field does not
        /// rename what they create or drop.
        /// </summary>
        string m_db_name = "tordalor_db";
        string m_user_name = "tordalor_db";
        string m_password = "<tordalor_db_password>";
        /// <summary>
        /// The scope must already exist in the source database, and it is created under the same
        /// name on the destination.
        /// </summary>
        string m_scope_name = "TORDALOR_SCOPE";

        /// <summary>
        /// Fills the destination box with a guessed local address and the client name box with the
        /// machine name, then puts focus on the source address.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            try
            {
                string hostName = "";
                // The entry's address list can hold several addresses, and the last one is taken
                // as the default destination.
                hostName = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry i = System.Net.Dns.GetHostEntry(hostName);
                System.Net.IPAddress[] addresslist = i.AddressList;

                m_dest_address = addresslist[addresslist.Length - 1].ToString();
            }
            catch (Exception )
            {
                // Any DNS failure, including an empty address list that makes the index negative,
                // falls back to the loopback address.
                m_dest_address = "127.0.0.1";
            }


            destAddress.Text = m_dest_address; 
            clientName.Text = Environment.MachineName;
            sourceAddress.Focus();
        }

        /// <summary>
        /// Builds a SqlSyncProvider for the scope using SQL authentication and an 8 second connect
        /// timeout. The connection is created but not opened here. On any exception it returns
        /// null, and run_copy then stops without showing a message.
        /// </summary>
        public SqlSyncProvider ConfigureSqlSyncProvider(string hostName, string dbname, string userid, string pass)
        {
            try
            {
                // Create a new SqlSyncProvider with the ScopeName set to the scopename 
                SqlSyncProvider provider = new SqlSyncProvider();
                provider.ScopeName = m_scope_name;


                // Set Connection to the Server as defined earlier.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = hostName;
                builder.IntegratedSecurity = false;
                builder.UserID = userid;
                builder.Password = pass;
                builder.InitialCatalog = dbname;
                builder.ConnectTimeout = 8;

                // For example, "host1\SQLEXPRESS" and "tordalor_db" become the data source and
                // initial catalog in one connection string.
                string connect_string = builder.ToString();
                provider.Connection = new System.Data.SqlClient.SqlConnection(connect_string);

                return provider;
            }
            catch
            {

            }

            return null;
        }
       
        /// <summary>
        /// Returns true and sets scopeDesc through the ref parameter when the scope exists on the
        /// source connection. If the scope is missing or a call throws, it shows the reason and
        /// returns false, and scopeDesc is then not filled from the source.
        /// </summary>
        bool read_scope_from_source(SqlSyncProvider m_serverSyncProvider , ref   DbSyncScopeDescription scopeDesc)
        {
            try
            {
              
                // Get Scope Configuration From the Server.
                    // Discover Schema Information from the hub/server
                SqlSyncScopeProvisioning scopeConfig = new
                    SqlSyncScopeProvisioning((SqlConnection)m_serverSyncProvider.Connection);
                print_status("connection success to dest ");

                // Checking first gives a clear message for a missing scope instead of an exception
                // from the description builder.
                if (!scopeConfig.ScopeExists(m_scope_name))
                {
                    MessageBox.Show("Scope not found on the source ");
                    print_status("Scope not found on the source ");
                    return false;
                }
                scopeDesc = new DbSyncScopeDescription(m_scope_name);

                scopeDesc = SqlSyncDescriptionBuilder.GetDescriptionForScope(m_scope_name, (SqlConnection)m_serverSyncProvider.Connection);
         
            }
            catch (Exception e)
            {
                string error =  String.Format("read_scope_from_source : {0}", e.Message);
                print_status(error);
                MessageBox.Show(error, "Error");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every step appends here. run_copy and run_clean clear the list first, so it shows only
        /// the latest run.
        /// </summary>
        void print_status(string msg)
        {
            statuslistBox.Items.Add(msg);
        }

        /// <summary>
        /// Both buttons stay disabled until run_clean returns, whether it finishes or stops early.
        /// </summary>
        private void buttonClean_Click(object sender, EventArgs e)
        {
            buttonRun.Enabled = false;
            buttonClean.Enabled = false;
            run_clean();

            buttonRun.Enabled = true;
            buttonClean.Enabled = true;
        }

        /// <summary>
        /// Drops the destination database, then the login, then the user, connecting to master as
        /// SA with the password typed into the form.
        /// </summary>
        public void run_clean()
        {
            string serveraddress = String.Format("{0}\\{1}", destAddress.Text, instanceName.Text);

            DialogResult res = MessageBox.Show(String.Format("Delete the TORDALOR_DB database  on server {0} \nAre you sure ?", serveraddress), "Delete TORDALOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // The dialog offers only Yes and No, so any answer but No goes on.
            if (res == System.Windows.Forms.DialogResult.No)
            {
                return;
            }

            statuslistBox.Items.Clear();

            print_status(String.Format("Start clean TORDALOR schema on {0}", serveraddress));

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = serveraddress;
            builder.IntegratedSecurity = false;

            builder.UserID = "SA";
            builder.Password = sa_password.Text;

            builder.InitialCatalog = "master";
            builder.ConnectTimeout = 8;

            string connect_string = builder.ToString();

            try
            {
                SqlConnection conn = new SqlConnection(connect_string);
                conn.Open();

                // If the database cannot be dropped, for example because it does not exist, the
                // method stops and the login and user are left as they are.
                SqlCommand command = new SqlCommand("drop  DATABASE tordalor_db ", conn);
                try
                {
                    command.ExecuteNonQuery();
                    print_status("Drop database tordalor_db success");
                }
                catch (SqlException ae)
                {
                    print_status(ae.Message);
                    return;
                }

                // Errors for the login and user drops are reported, but later steps still run.
                command.CommandText = "drop  LOGIN tordalor_db ";
                try
                {
                    command.ExecuteNonQuery();
                    print_status("Drop LOGIN tordalor_db success");
                }
                catch (SqlException ae)
                {
                    print_status(ae.Message);
                }



                // The command still runs in master, because the connection's initial catalog is
                // master and nothing here changes it.
                command.CommandText = "drop  USER tordalor_db ";
                try
                {
                    command.ExecuteNonQuery();
                    print_status("Drop USER tordalor_db success");
                }
                catch (SqlException ae)
                {
                    print_status(ae.Message);
                }
                
            }
            catch (SqlException ee)
            {
                string error = String.Format("Error : {0}", ee.Message);
                print_status(error);
                MessageBox.Show(error, "Error");
            }

        }


        /// <summary>
        /// Creates the database, then the login, then the user. The login's DEFAULT_DATABASE names
        /// tordalor_db, so the database must exist first. The user is created FOR LOGIN, so the login
        /// must come before it.
        /// </summary>
        bool prepare_destiniation()
        {

            // For example, destination "host1" and instance "SQLEXPRESS" give "host1\SQLEXPRESS".
            string serveraddress = String.Format("{0}\\{1}", destAddress.Text, instanceName.Text);

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = serveraddress;
            builder.IntegratedSecurity = false;

            builder.UserID = "SA";
            builder.Password = sa_password.Text;

            // Connecting to master lets the CREATE DATABASE run before tordalor_db exists.
            builder.InitialCatalog = "master";
            builder.ConnectTimeout = 8;

            string connect_string = builder.ToString();

            try{


                SqlConnection conn = new SqlConnection(connect_string);
                conn.Open();

                // Fails if tordalor_db already exists, so a second run against the same server needs
                // Clean DB first. Nothing completed before a failure is rolled back.
                SqlCommand command = new SqlCommand("CREATE  DATABASE tordalor_db ", conn);
                // create database for scope
                command.ExecuteNonQuery();

                // create login and user for database
                command.CommandText = "use master";
                command.ExecuteNonQuery();


                command.CommandText = @"CREATE LOGIN [tordalor_db] WITH PASSWORD = '<tordalor_db_password>',CHECK_EXPIRATION = OFF,CHECK_POLICY = OFF,DEFAULT_DATABASE = [tordalor_db],DEFAULT_LANGUAGE = [us_english]";
                command.ExecuteNonQuery();
            
                command.CommandText = "use tordalor_db";
                command.ExecuteNonQuery();
            

                // The command is now in tordalor_db context, so this user and its db_owner membership
                // are created in tordalor_db.
                command.CommandText = "CREATE USER [tordalor_db] FOR LOGIN [tordalor_db]";
                command.ExecuteNonQuery();


                // db_owner membership gives the new user full rights in tordalor_db, which the
                // later provisioning and sync steps run under.
                command.CommandText = "EXEC sys.sp_addrolemember @rolename = N'db_owner', @membername = N'tordalor_db'";
                command.ExecuteNonQuery();
             
            }
            catch (SqlException e)
            {
                string error = String.Format("Error : {0}", e.Message);
                print_status(error);
                MessageBox.Show(error, "Error");
                return false;
            }


            return true;

        }


        /// <summary>
        /// Builds a fresh scope description with the source scope's name. For each table in the
        /// scope read from the source, it fetches that table's full description from the source
        /// connection. It then provisions the destination with the result and applies it.
        /// </summary>
        bool create_scope_on_dest(DbSyncScopeDescription scopeDesc, SqlSyncProvider m_serverSyncProvider, SqlSyncProvider m_destSyncProvider)
        {
            try
            {
                // Create a new Provisioning object around the destination
                SqlSyncScopeProvisioning scopeProvisionDest =
                    new SqlSyncScopeProvisioning((SqlConnection) m_destSyncProvider.Connection);

                DbSyncScopeDescription scope = new DbSyncScopeDescription(m_scope_name);

                // Table creation defaults to Skip for this provisioning object.
                scopeProvisionDest.SetCreateTableDefault(DbSyncCreationOption.Skip);


                foreach (DbSyncTableDescription Ottable in scopeDesc.Tables)
                {
                    // Each table is described again from the source by its unquoted global name,
                    // so the columns come from the source's current table definition.
                    DbSyncTableDescription mirorTable = SqlSyncDescriptionBuilder.GetDescriptionForTable(Ottable.UnquotedGlobalName, (SqlConnection)m_serverSyncProvider.Connection);

                    // now go trougth all columns and set default

                    
                    foreach (DbSyncColumnDescription column in mirorTable.Columns)
                    {
                        // A uniqueidentifier column gets newid() as its default, so a row inserted
                        // without that value gets a generated GUID.
                        if (column.Type == "uniqueidentifier")
                        {
                            column.DefaultValue = "newid()";
                        }
                    }
                    scope.Tables.Add(mirorTable);
                }

                // Add the description to the provisioning object
                scopeProvisionDest.PopulateFromScopeDescription(scope);

                // Apply changes to the destination
                scopeProvisionDest.Apply();
            }
            catch (SystemException e)
            {
                string error = String.Format("create_scope_on_dest  : {0}", e.Message);
                print_status(error);
                MessageBox.Show(error, "Error");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Runs one synchronization with the source as the local provider and the destination as
        /// the remote provider. It reports the counts for the upload direction, meaning changes
        /// applied to the destination and changes that failed.
        /// </summary>
        private bool StartSyncDestiniationProvider(SqlSyncProvider m_serverSyncProvider,SqlSyncProvider m_destSyncProvider)
        {
            // Configure the orchestrator with Hub and Client providers and sync direction
            SyncOrchestrator orchestrator = new SyncOrchestrator();
            orchestrator.LocalProvider = m_serverSyncProvider;

            orchestrator.RemoteProvider = m_destSyncProvider;
            // UploadAndDownload sends local, or source, changes to the remote first and then
            // brings remote changes back.
            orchestrator.Direction = Microsoft.Synchronization.SyncDirectionOrder.UploadAndDownload;



            // Execute the actual synchronization process and obtain stats.
            try
            {
                SyncOperationStatistics stats = orchestrator.Synchronize();

                string msg = String.Format("Update  : {0}  Failed {1} \n", stats.UploadChangesApplied , stats.UploadChangesFailed);
                print_status(msg);
            }
            catch (Exception e)
            {
                // The sync runtime often wraps the real cause, so the inner exception's message is
                // shown when there is one.
                Exception inner = e.InnerException ?? e;
                print_status(inner.Message);
                MessageBox.Show(inner.Message, "Error");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Records the destination in the servers table reached through the connection passed in,
        /// which run_copy passes as the source provider. A row whose ip matches the destination
        /// address counts as already present, and the method returns true without inserting.
        /// </summary>
        private bool insert_to_server_list_on_dest(SqlSyncProvider m_serverSyncProvider)
        {
            
            // copy server name
            try
            {

                SqlConnection destConn = (SqlConnection)m_serverSyncProvider.Connection;
                destConn.Open();

                // The ip parameter is the bare destination text box value. For example, "host1"
                // matches an existing row with ip "host1" whatever its instance.
                string check_sql_comm = "SELECT count(*) from servers where ip=@ip";
                SqlCommand command = new SqlCommand(check_sql_comm, destConn);
                command.Parameters.AddWithValue("@ip", destAddress.Text);

                // check if server with destination adrress is exist

                SqlDataReader reader = command.ExecuteReader();
                reader.Read();
                // For example, a count of 0 leads to the insert below, and a count of 1 or more
                // ends the method with success.
                int count = reader.GetInt32(0);
                if(count > 0)
                {
                  print_status(String.Format("server with ip {0} already exisst on source ",destAddress.Text));
                  return true;
                }

                reader.Close();

                // ip gets the bare destination address, while server_url gets m_dest_address,
                // which run_copy has set to address plus instance. For example, destAddress
                // "host1" and instance "tordalor_db" give ip "host1" and server_url "host1\tordalor_db".
                string sql_comm = "INSERT INTO servers ( name, ip, user_name, user_pass, db_name, server_url) ";
                StringBuilder s_build = new StringBuilder(sql_comm);
                s_build.Append("VALUES (@name, @ip, @user_name, @user_pass, @db_name, @server_url)");

                string sql_command = s_build.ToString();

                // The name column takes the client name box, which is enabled only while the
                // insert checkbox is checked.
                SqlCommand command1 = new SqlCommand(sql_command, destConn);
                command1.Parameters.AddWithValue("@name", clientName.Text);
                command1.Parameters.AddWithValue("@ip", destAddress.Text);
                command1.Parameters.AddWithValue("@user_name", m_user_name);
                command1.Parameters.AddWithValue("@user_pass", m_password);
                command1.Parameters.AddWithValue("@db_name", m_db_name);
                command1.Parameters.AddWithValue("@server_url", m_dest_address);
                command1.ExecuteNonQuery();
                destConn.Close();

      

                print_status("success insert to server list ");
            }
            catch (SystemException e)
           {
                 MessageBox.Show(e.Message, "Error");
                 print_status(e.Message);
                return false;
           }

            return true;
        }


        /// <summary>
        /// Fills the source address box that run_copy reads when it builds the source address.
        /// </summary>
        public void set_source(string source)
        {
            sourceAddress.Text = source;
        }
        /// <summary>
        /// Fills the destination address box that run_copy and run_clean read when they build the
        /// server address.
        /// </summary>
        public void set_dest(string dest)
        {
            destAddress.Text = dest;
        }


        /// <summary>
        /// Runs the copy steps in order and returns at the first failure. Each failing step has
        /// already reported its own error, except a null provider, which returns silently.
        /// </summary>
        public void run_copy()
        {
            // Only the destination address is checked for emptiness here. An empty source address
            // would show up later as a failed connection in read_scope_from_source.
            if (destAddress.Text.Length == 0)
            {
                MessageBox.Show("empty destitination address ", "Error");
                return;
            }


            statuslistBox.Items.Clear();

           
            //set DB instance name
            m_source_address = String.Format("{0}\\{1}", sourceAddress.Text, textBox_sourceInstance.Text);
            // Replaces the address the constructor guessed, so later steps and the servers row use
            // "address\instance".
            m_dest_address = String.Format("{0}\\{1}", destAddress.Text, instanceName.Text);

            print_status("Start miror schema ..");
            print_status(String.Format("Source = {0}", m_source_address));
            print_status(String.Format("Destiniation = {0}", m_dest_address));


            // connect to source
            SqlSyncProvider m_serverSyncProvider = ConfigureSqlSyncProvider(m_source_address, m_db_name, m_user_name, m_password);
            if (m_serverSyncProvider == null)
            {
                return;
            }

            print_status(String.Format("connect to source success  {0}  ...", m_source_address));

            DbSyncScopeDescription scopeDesc = null;
            print_status("start read scope from source   ...");
            // Discover Schema Information from the hub/server
            if (!read_scope_from_source(m_serverSyncProvider, ref scopeDesc))
            {
                return;
            }

            print_status("Success read scope info ");

            print_status(String.Format("start create database on {0}", m_dest_address));

            // The database has to exist before a provider for it can connect, so this comes after
            // the source scope is read and before the destination provider is built.
            if (!prepare_destiniation())
            {
                return;
            }
            print_status("Success  create database ");

            SqlSyncProvider m_destSyncProvider = ConfigureSqlSyncProvider(m_dest_address, m_db_name, m_user_name,m_password);
            if (m_destSyncProvider == null)
            {
                return;
            }
            print_status(String.Format("Success connect to database {0}", m_dest_address));

            if (!create_scope_on_dest(scopeDesc, m_serverSyncProvider, m_destSyncProvider))
            {
                return;
            }
            print_status("Success create scope ");


            print_status("start syncronize ... ");
            // A failure is reported inside the call, and the servers insert below still runs when
            // its checkbox is checked.
            StartSyncDestiniationProvider(m_serverSyncProvider, m_destSyncProvider);

            if (checkBoxInsert.Checked == true)
            {
                insert_to_server_list_on_dest(m_serverSyncProvider);
            }
        }



        /// <summary>
        /// Disables both buttons while run_copy runs, so neither action can be started again until
        /// it returns.
        /// </summary>
        private void buttonRun_Click(object sender, EventArgs e)
        {
            buttonRun.Enabled = false;
            buttonClean.Enabled = false;

            run_copy();   

            buttonRun.Enabled = true;
            buttonClean.Enabled = true;

        }

        /// <summary>
        /// Keeps the client name box and its label enabled only while the insert step is selected,
        /// since that name is used only for the servers row.
        /// </summary>
        private void checkBoxInsert_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxInsert.Checked == true)
            {
                clientName.Enabled = true;
                label_server_name.Enabled = true;
            }
            else
            {
                clientName.Enabled = false;
                label_server_name.Enabled = false;
            }
        }
    }
}
