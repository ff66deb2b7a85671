/*
 * Runs the listener side of a small web front end to Outlook. It loads and saves settings,
 * connects to Outlook, binds a TCP port, and hands each accepted connection to a ProcessResponse
 * on its own thread. startPIMServer must run before pollServer or returnMailFolders, because it
 * sets outapp, namesp and the listening flag they use. Every handler thread receives this same
 * instance, so config and the Outlook objects are shared across requests.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using Outlook;

namespace PIMWeb
{
    public class PIMServer
    {

        private TcpListener myListener;
        public Outlook.Application outapp;
        public NameSpace namesp;

        private bool listening = false;
        public ConfigInfo config = new ConfigInfo();
        public ArrayList folderList = null;
        public MainForm mainForm;
        public bool validKey = false;

        public void saveConfig(string filename)
        {
            // FileMode.Create truncates an existing file; the finally block closes the stream even
            // if serialization throws.
            Stream stream = File.Open(filename, FileMode.Create);
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(ConfigInfo));
                xs.Serialize(stream, config);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Returns false only when the file cannot be opened. XML that cannot be read resets config
        /// to defaults and still returns true. A key accepted by LicenseForm.validKey sets
        /// validKey, which nothing here sets back to false.
        /// </summary>
        public bool loadConfig(string filename)
        {
            Stream stream = null;
            try
            {
                stream = File.Open(filename, FileMode.Open);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return (false);
            }

            if (stream == null)
            {
                return (false);
            }
            XmlSerializer xs = new XmlSerializer(typeof(ConfigInfo));

            try
            {
                config = (ConfigInfo)xs.Deserialize(XmlReader.Create(stream));
            }
            catch (Exception e)
            {
                config = new ConfigInfo();
                Console.WriteLine(e);
            }
            stream.Close();

            if (LicenseForm.validKey(config.regName,config.licenseKey)==true)
            {
                validKey=true;
                if (mainForm!=null)
                    mainForm.licenseMenuItem.Enabled=false;
            }

            return (true);

        }

        /// <summary>
        /// Depth-first walk over a 1-based folder collection that keeps only mail folders; the
        /// subfolders of a non-mail folder are not visited. Names join parent paths with colons, so
        /// Work under Inbox becomes Inbox:Work with parent Inbox. If reading the item count throws,
        /// that folder and its subtree are skipped silently.
        /// </summary>
        public ArrayList returnFolders(Folders fs, ArrayList a, int level, string parent)
        {
            int c = fs.Count;
            for (int i = 1; i <= c; i++)
            {
                MAPIFolder fc = fs.Item(i);
                OlItemType type=fc.DefaultItemType;

                if (type==OlItemType.olMailItem)
                {
                    MailFolder mfolder = new MailFolder();
                    if (parent.Length > 0)
                        mfolder.name = parent + ":" + fc.Name;
                    else
                        mfolder.name = fc.Name;
                    mfolder.parent = parent;
                    mfolder.entryID = fc.EntryID;
                    try
                    {
                        mfolder.count = fc.Items.Count;
                        a.Add(mfolder);
                        returnFolders(fc.Folders, a, level + 1, mfolder.name);
                    }
                    catch
                    {
                    }
                }
            }
            return (a);
        }

        public ArrayList returnMailFolders()
        {
            ArrayList a = new ArrayList();
            // Needs namesp from startPIMServer; starting at the root with an empty parent gives
            // top-level names no prefix.
            return (returnFolders(namesp.Folders, a, 1, ""));
        }


        public void startPIMServer()
        {
            outapp = new Outlook.Application();
            // outObject is null when Application's constructor failed.
            if (outapp.outObject == null)
            {
                System.Windows.Forms.MessageBox.Show("Unable to connect to Outlook");
                listening=false;
                return;
            }
            namesp = outapp.GetNameSpace("MAPI");

            // Skips rebinding when already listening, although outapp and namesp are replaced on
            // every call.
            if (listening==false)
            {
                // Listens on config.port on all local addresses.
                myListener = new TcpListener(config.port);
                try
                {
                    myListener.Start();
                    listening=true;
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show("Port binding error: already bound to another server");
                    Console.WriteLine(e);
                    listening=false;
                }
            }
        }		

		public void stopPIMServer()
		{
			if (myListener != null)
				myListener.Stop();
			listening=false;
		}

        public void pollServer()
        {
            if (listening)
            {
                // Pending keeps this call non-blocking. Each call accepts at most one connection,
                // so the caller must keep polling to drain a backlog.
                if (myListener.Pending() == true)
                {
                    Socket s = myListener.AcceptSocket();
                    ProcessResponse response = new ProcessResponse(s, this);


                    ThreadStart threadStart = new ThreadStart(response.Run);
                    Thread thread = new Thread(threadStart);
                    thread.Start();
                }
            }
        }

    }
}
