// Lucandra keeps its indexes in Cassandra, a server not run here: in its place the index is a folder named indexName in the working folder, opened with FSDirectory.
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace Lucandra.Net
{
    public class LucandraWriter
    {
        private readonly IndexWriter writer;

        public LucandraWriter(string indexName)
        {
            // The config has no analyzer, so every AddDocument call must supply one.
            writer = new IndexWriter(FSDirectory.Open(indexName), new IndexWriterConfig(LuceneVersion.LUCENE_48, null));
        }

        public void AddDocument(Document doc, Analyzer analyzer)
        {
            writer.AddDocument(doc, analyzer);
            // A commit per document lets a reader opened later see it.
            writer.Commit();
        }
    }
}
