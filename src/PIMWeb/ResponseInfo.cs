/*
 * Bundles what a page handler needs for one request: writer, parameters, output format, session
 * level, server and page table.
 */
using System.IO;
using System.Web;
using Outlook;

namespace PIMWeb
{	
    public class ResponseInfo
	{
        public StreamWriter writer;

        public string parameters;
        public bool returnwml;
        public loggedState state;
        public PIMServer server;
        public ResponsePage[] validResponses;


	}
}
