/*
 * Holds shared constants: the "hnsw" algorithm name with its default m, efConstruction and
 * efSearch values, lowercase Edm collection type names, four distance metric names, and a name
 * length of 128.
 */
namespace RallaRen.AzureSearch.Indexing
{
    public static class AzureConstants
    {
        public const string HnswAlgorithm = "hnsw";
        public const int DefaultHnswMValue = 4;
        public const int DefaultHnswEfConstructionValue = 400;
        public const int DefaultHnswEfSearchValue = 500;

        /// <summary>
        /// These type names are all lowercase, so matching them against mixed-case names needs a
        /// case-insensitive comparison.
        /// </summary>
        public const string EdmSingleCollection = "collection(edm.single)";

        public const string EdmHalfCollection = "collection(edm.half)";

        public const string EdmIntCollection = "collection(edm.int16)";

        public const string EdmSByteCollection = "collection(edm.sbyte)";

        public const string EdmByteCollection = "collection(edm.byte)";

        public const string Cosine = "cosine";

        public const string DotProduct = "dotproduct";

        public const string Euclidean = "euclidean";

        public const string Hamming = "hamming";

        public const int NameLength = 128;
    }

}
