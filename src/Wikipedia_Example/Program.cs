using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Lucandra.Net;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;

namespace Wikipedia_Example
{
    class WikiPageRevision
    {
        public string ID { get; set; }
        public DateTime Timestamp { get; set; }
        public WikiContributor Contributor { get; set; }
        public string Comment { get; set; }
        public string Text { get; set; }
    }

    class WikiPage
    {
        public string Title { get; set; }
        public string ID { get; set; }
        public IList<WikiPageRevision> Revisions { get; set; }
    }

    class WikiContributor
    {
        public string Username { get; set; }
        public string ID { get; set; }
        public string IPAddress { get; set; }
    }

    class Program
    {
        static long position = 0;
        static FileStream positionWriter = null;

        static Analyzer analyzer;
        static string indexName;
        static string filePath;
        static LucandraWriter lucandraWriter = null;
        static bool storeArticleText = false;

        #region Main

        static void Main(string[] args)
        {
            if (LoadConfig())
            {
                // The same analyzer is used for indexing and for parsing queries, so query terms
                // are tokenized the same way as indexed terms.
                analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);

                #region Input

                string[] optionals = new string[] { "1", "2", "9" };
                string line;

                Console.WriteLine("Would you like to index or search?");
                Console.WriteLine();
                Console.WriteLine("  [1] Index");
                Console.WriteLine("  [2] Search");
                Console.WriteLine("  [9] Exit");

                line = null;

                // line starts as null so the first prompt shows no "Invalid option" message.
                while (!optionals.Contains(line))
                {
                    if (line != null)
                    {
                        Console.WriteLine("Invalid option!");
                    }

                    Console.WriteLine();
                    Console.Write("> ");
                    line = Console.ReadLine();
                }

                #endregion

                #region Work!

                switch (line)
                {
                    case "1":
                        DoIndexing();
                        break;
                    case "2":
                        DoSearching();
                        break;
                    case "9":
                        break;
                }

                #endregion
            }

            Console.WriteLine();
            Console.WriteLine("Press any key to exit...");
            Console.ReadLine();
        }

        #endregion

        #region DoSearching

        private static void DoSearching()
        {
            LucandraReader readOnlyLucandraReader = new LucandraReader(indexName);
            IndexSearcher searcher = new IndexSearcher(readOnlyLucandraReader);

            // Unqualified query terms search page_title.
            QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, "page_title", analyzer);

            string[] printFields = new string[] { "page_id", "page_title" };

            string query = null;
            while (true)
            {
                try
                {
                    Console.WriteLine();
                    Console.Write("Query> ");
                    query = Console.ReadLine();

                    // "exit" must match exactly and is never parsed as a query.
                    if (query == "exit")
                        break;

                    Query parsedQuery = parser.Parse(query);
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    // Only the top 10 hits are fetched. TotalHits still reports the full count.
                    TopDocs topDocs = searcher.Search(parsedQuery, 10);
                    stopwatch.Stop();

                    Console.WriteLine("Search completed in {0}.  {1} documents returned/{2} total hits.", stopwatch.Elapsed, topDocs.ScoreDocs.Length, topDocs.TotalHits);

                    if (topDocs.ScoreDocs.Length > 0)
                    {
                        Console.Write("Enumerate results? (Y/N): ");
                        string read = Console.ReadLine();
                        if (read.ToLower() == "y")
                        {
                            for (int i = 0; i < topDocs.ScoreDocs.Length; i++)
                            {
                                var doc = searcher.Doc(topDocs.ScoreDocs[i].Doc);

                                Console.WriteLine();
                                Console.WriteLine("Document {0} (#{1}) - Score: {2}", i, topDocs.ScoreDocs[i].Doc, topDocs.ScoreDocs[i].Score);
                                foreach (Field field in doc.Fields)
                                {
                                    if (printFields.Contains(field.Name))
                                        Console.WriteLine("   * {0} = {1}", field.Name, field.GetStringValue());
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
            }
        }
        #endregion

        #region DoIndexing

        /// <summary>
        /// Resumes from the "position" file, which holds the zero-based index of the last page
        /// fully indexed as an 8-byte Int64. If the file is absent or not exactly 8 bytes, indexing
        /// restarts at page 0.
        /// </summary>
        private static void DoIndexing()
        {
            position = 0;
            if (File.Exists("position"))
            {
                byte[] buffer = File.ReadAllBytes("position");
                if(buffer.Length == 8)
                {
                    position = BitConverter.ToInt64(buffer, 0);
                    // Resume at the page after the last completed one. For example, a stored 41
                    // makes page 42 the first to index.
                    position++;
                }
            }

            // FileShare.None keeps a second concurrent run from opening the same progress file.
            // The stream stays open so every indexed page can overwrite it in place.
            positionWriter = File.Open("position", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);

            lucandraWriter = new LucandraWriter(indexName);

            using (var fs = new FileStream(filePath, FileMode.Open))
            using (var sr = new StreamReader(fs))
            using (var reader = new XmlTextReader(sr))
            {
                long current = 0;
                // ReadOuterXml below moves the reader past the whole page element, so the next
                // ReadToFollowing starts after it.
                while (reader.ReadToFollowing("page"))
                {
                    // Pages before the resume point are only counted, not parsed.
                    if (current < position)
                        current++;
                    else
                    {
                        if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                        {
                            string pageXml = reader.ReadOuterXml();
                            XDocument doc = XDocument.Parse(pageXml);

                            XElement pageEl = doc.Root;
                            // Elements are matched only in this export namespace. A dump using
                            // another namespace finds no id or title, and .Value then throws.
                            string nameSpace = "http://www.mediawiki.org/xml/export-0.4/";

                            WikiPage page = new WikiPage()
                            {
                                ID = pageEl.Element(XName.Get("id", nameSpace)).Value,
                                Title = pageEl.Element(XName.Get("title", nameSpace)).Value,
                                Revisions = new List<WikiPageRevision>()
                            };

                            foreach (var revisionEl in pageEl.Elements(XName.Get("revision", nameSpace)))
                            {
                                // The contributor element is required. Its id, username and ip
                                // children are optional and become null when absent.
                                var contribEl = revisionEl.Element(XName.Get("contributor", nameSpace));

                                page.Revisions.Add(new WikiPageRevision()
                                {
                                    ID = revisionEl.Element(XName.Get("id", nameSpace)).Value,
                                    Comment = revisionEl.Element(XName.Get("comment", nameSpace)) == null ? null : revisionEl.Element(XName.Get("comment", nameSpace)).Value,
                                    Timestamp = DateTime.Parse(revisionEl.Element(XName.Get("timestamp", nameSpace)).Value),
                                    Contributor = new WikiContributor()
                                    {
                                        ID = contribEl.Element(XName.Get("id", nameSpace)) == null ? null : contribEl.Element(XName.Get("id", nameSpace)).Value,
                                        Username = contribEl.Element(XName.Get("username", nameSpace)) == null ? null : contribEl.Element(XName.Get("username", nameSpace)).Value,
                                        IPAddress = contribEl.Element(XName.Get("ip", nameSpace)) == null ? null : contribEl.Element(XName.Get("ip", nameSpace)).Value
                                    },
                                    Text = revisionEl.Element(XName.Get("text", nameSpace)).Value
                                });
                            }

                            // IndexArticle also records and advances the static position, so it
                            // must run once per indexed page.
                            IndexArticle(page);

                            current++;
                        }
                    }
                }
            }
        }

        #endregion

        #region IndexArticle

        /// <summary>
        /// Builds one document per page. Each revision adds another set of rev_* fields under the
        /// same names to that document.
        /// </summary>
        private static void IndexArticle(WikiPage page)
        {
            Document doc = new Document();
            doc.Add(new Field("page_id", page.ID, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
            doc.Add(new Field("page_title", page.Title, Field.Store.YES, Field.Index.ANALYZED));
            
            foreach (var revision in page.Revisions)
            {
                doc.Add(new Field("rev_id", revision.ID, Field.Store.YES, Field.Index.NO));
                // Ticks are written as a decimal string and indexed untokenized, so a query
                // matches only the exact value.
                doc.Add(new Field("rev_timestamp", revision.Timestamp.Ticks.ToString(), Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                if(!string.IsNullOrWhiteSpace(revision.Comment))
                    doc.Add(new Field("rev_comment", revision.Comment, Field.Store.YES, Field.Index.NO));
                // Article text is always searchable. It is stored only when StoreArticleText is
                // true.
                doc.Add(new Field("rev_text", revision.Text, storeArticleText ? Field.Store.YES : Field.Store.NO, Field.Index.ANALYZED));

                if (revision.Contributor.ID != null)
                    doc.Add(new Field("rev_contrib_id", revision.Contributor.ID, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                if (revision.Contributor.Username != null)
                    doc.Add(new Field("rev_contrib_username", revision.Contributor.Username, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                if (revision.Contributor.IPAddress != null)
                    doc.Add(new Field("rev_contrib_ip", revision.Contributor.IPAddress, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            lucandraWriter.AddDocument(doc, analyzer);
            stopwatch.Stop();

            // Logs every hundredth page, such as positions 0, 100 and 200.
            if (position % 100 == 0)
                Console.WriteLine("Position {0} indexed in {1}.", position, stopwatch.Elapsed);

            // The position is written only after AddDocument returns. A failure during the add
            // leaves the previous value, so that page is indexed again on resume.
            positionWriter.Position = 0;
            byte[] buffer = BitConverter.GetBytes(position);
            // Always 8 bytes at offset 0, so the file stays exactly 8 bytes long, which is the
            // length DoIndexing checks for.
            positionWriter.Write(buffer, 0, buffer.Length);
            // Flushed per page so the file reflects progress even if the process stops abruptly.
            positionWriter.Flush();
            position++;
        }
        #endregion

        #region LoadConfig
        /// <summary>
        /// Returns false at the first missing or invalid setting, and Main then does nothing.
        /// </summary>
        private static bool LoadConfig()
        {
            #region WikipediaXmlDumpFilePath

            filePath = ConfigurationManager.AppSettings["WikipediaXmlDumpFilePath"];
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                Console.WriteLine("The 'WikipediaXmlDumpFilePath' application setting is either not configured or the file does not exist.");
                return false;
            }

            #endregion

            #region IndexName

            indexName = ConfigurationManager.AppSettings["IndexName"];
            if (string.IsNullOrWhiteSpace(indexName))
            {
                Console.WriteLine("The 'IndexName' application setting is not configured.");
                return false;
            }

            #endregion

            #region StoreArticleText

            string sat = ConfigurationManager.AppSettings["StoreArticleText"];
            // Only "true" in any letter case turns storage on. Any other value leaves it off.
            if (!string.IsNullOrWhiteSpace(sat) && sat.ToLower() == "true")
            {
                storeArticleText = true;
            }


            #endregion

            return true;
        }
        #endregion
    }
}
