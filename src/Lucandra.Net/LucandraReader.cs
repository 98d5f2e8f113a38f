/*
 * Reads the index kept in the file-system folder named indexName.
 */
using Lucene.Net.Index;
using Lucene.Net.Store;

namespace Lucandra.Net
{
    public class LucandraReader : MultiReader
    {
        public LucandraReader(string indexName)
            : base(DirectoryReader.Open(FSDirectory.Open(indexName)))
        {
        }
    }
}
