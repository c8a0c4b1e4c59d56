using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using QlikView.Qvx.QvxLibrary;

namespace JalviTo
{
    class QvLanvozaAnalyticsConnection : QvxConnection
    {
        public static readonly string DEBUG_LOGGING = ConfigurationManager.AppSettings["debugLogging"];

        public override void Init()
        {
            // Logic logging is turned on only when the "debugLogging" setting is "true" in any
            // letter case.
            if (DEBUG_LOGGING != null && DEBUG_LOGGING.ToLower().Equals("true"))
            {
                QvxLog.SetLogLevels(logLogic: true, logTransport: true);
            }
            else
            {
                QvxLog.SetLogLevels(logLogic: false, logTransport: true);
            }

            MTables = new List<QvxTable>();
        }

        public override QvxDataTable ExtractQuery(string query, List<QvxTable> tables)
        {
            // A query counts as a cache load only when "LOAD" starts within its first six
            // characters, so a later "load" inside the text does not redirect it.
            bool loadCacheOperation = query.IndexOf("LOAD", StringComparison.OrdinalIgnoreCase) > -1 &&
                                                      query.IndexOf("LOAD", StringComparison.OrdinalIgnoreCase) < 6;
            if (loadCacheOperation)
            {
                // LOAD statements are served from the local Cache store
                return new QvxDataTable(Cache.getTableFromCache(getTableNameAndId(query)));
            }
            else
            {
                //Other statements are passed to the server to run
                RequestHandler requestHandler = new RequestHandler(query, MParameters, this);
                // Every table the server returns is registered; only the first is returned as this
                // query's result.
                List<QvxTable> receivedTablesList = requestHandler.getTables();

                for (int i = 0; i < receivedTablesList.Count; i++)
				{
                    MTables.Add(receivedTablesList[i]);
                    //The first table is returned; caching begins with the second table
                    if (i > 0)
                    {
                        //Add the table to the local cache keyed by its table name
                         Cache.addTableToCache(receivedTablesList[i].TableName, receivedTablesList[i]);
                    }
				}

                // Throws if the server returned no tables.
                return new QvxDataTable(receivedTablesList[0]);
            }
        
        }
        /// <summary>
        /// Returns the table name from an incoming query which was saved to the local cache
        /// </summary>
        private string getTableNameAndId(string query)
        {
            // Takes the word following "from" and a single whitespace character; an empty string
            // results when there is no match.
            string regexPattern = @"(?<=\b" + System.Text.RegularExpressions.Regex.Escape("from") + @"\s)(\w*)";
            return System.Text.RegularExpressions.Regex.Match(query, regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
        }
    }
}
