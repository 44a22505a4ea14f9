using System.IO;
using System.Threading.Tasks;
using audit_logs.Services.Interfaces;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace audit_logs.Services
{
    /// <summary>
    /// Stateless. The copy goes through BSON, so it keeps only what the Mongo serializer maps for
    /// T.
    /// </summary>
    public class DeepCopyService : IDeepCopyService
    {
        #region Deep copy 

        /// <summary>
        /// Creates a deep copy of the specified object.
        /// </summary>
        /// <typeparam name="T">The type of the object to be copied.</typeparam>
        /// <param name="source">The object to be deep copied. Must be serializable.</param>
        /// <returns>A task that represents the asynchronous operation, containing the deep copied object of type T.</returns>
        public Task<T> DeepCopyAsync<T>(T source)
        {

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BsonBinaryWriter bsonWriter = new BsonBinaryWriter(memoryStream))
                {
                    // Serialize the object to BSON
                    BsonSerializer.Serialize(bsonWriter, source);
                }

                // The writer block has ended, so all data is in the stream. It must be rewound
                // before reading, because the reader starts at the current position.
                memoryStream.Seek(0, SeekOrigin.Begin);

                using (BsonBinaryReader bsonReader = new BsonBinaryReader(memoryStream))
                {
                    // Deserialize the BSON to the target type
                    T copy = BsonSerializer.Deserialize<T>(bsonReader);
                    return Task.FromResult(copy);
                }
            }
        }
        #endregion
    }
}
