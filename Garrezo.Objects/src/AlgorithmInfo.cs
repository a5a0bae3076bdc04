/*
 * Describes a chosen algorithm: its id, an attribute string, the derived parameters it produces
 * and a list of precision characters, all serialized by DataContract. After deserialization, a
 * nonzero id syncs the parameters and precisions through
 * ExperimentGateway.DerivedParameterFactory, while id 0 leaves them as read. Derived parameters
 * can be deep-copied, or saved to a stream and restored, by a DataContractSerializer round trip.
 * Clone is shallow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Garrezo.Objects;

namespace Garrezo.Objects
{
    [DataContract]
    public class AlgorithmInfo : ICloneable
    {
        private int algorithmId;
        private string algorithmAttributes;
        /// <summary>
        /// Exposed read-only, but the setter replaces the whole collection; SetAlgorithm and the
        /// restore paths each store a new list.
        /// </summary>
        private IReadOnlyCollection<DerivedParameter> derivedParameters;
        /// <summary>
        /// Unlike DerivedParameters, this list is mutable. It is shared by reference with callers
        /// and with shallow clones.
        /// </summary>
        private List<char> precisions;
        [DataMember]
        public int AlgorithmId
        {
            get
            {
                return this.algorithmId;
            }
            private set
            {
                this.algorithmId = value;
            }
        }
        [DataMember]
        public string AlgorithmAttributes
        {
            get
            {
                return this.algorithmAttributes;
            }
            set
            {
                this.algorithmAttributes = value;
            }
        }
        [DataMember]
        public IReadOnlyCollection<DerivedParameter> DerivedParameters
        {
            get
            {
                return this.derivedParameters;
            }
            private set
            {
                this.derivedParameters = value;
            }
        }
        [DataMember]
        public List<char> Precisions
        {
            get
            {
                return this.precisions;
            }
            set
            {
                this.precisions = value;
            }
        }
        public AlgorithmInfo()
        {
            this.DerivedParameters = new List<DerivedParameter>();
            this.Precisions = new List<char>();
        }
        /// <summary>
        /// Copies the parameters into a new list, so later changes to the source sequence do not
        /// affect this object; a null sequence throws.
        /// </summary>
        public void SetAlgorithm(int algorithmId, string attributes, IEnumerable<DerivedParameter> derivedParameters)
        {
            this.AlgorithmId = algorithmId;
            this.AlgorithmAttributes = attributes;
            this.DerivedParameters = derivedParameters.ToList<DerivedParameter>();
        }
        /// <summary>
        /// DataContractSerializer does not run constructors, so members missing from the stream
        /// arrive null; this step restores empty lists before any sync.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (this.DerivedParameters == null)
            {
                this.DerivedParameters = new List<DerivedParameter>();
            }
            if (this.AlgorithmId != 0)
            {
                // The sync receives a mutable copy, and that copy then replaces the read-only
                // collection.
                List<DerivedParameter> list = this.DerivedParameters.ToList<DerivedParameter>();
                ExperimentGateway.DerivedParameterFactory.SyncDerivedParameters(this.AlgorithmId, list);
                this.DerivedParameters = list;
            }
            if (this.Precisions == null)
            {
                this.Precisions = new List<char>();
            }
            if (this.AlgorithmId != 0)
            {
                // The precisions list itself is passed, not a copy.
                ExperimentGateway.DerivedParameterFactory.SyncPrecisions(this.AlgorithmId, this.Precisions);
            }
        }
        /// <summary>
        /// Deep-copies by writing the parameters to a memory stream and reading them back, so the
        /// returned objects are new instances.
        /// </summary>
        public IEnumerable<DerivedParameter> CloneDerivedParameters()
        {
            DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(List<DerivedParameter>));
            using (MemoryStream memoryStream = new MemoryStream())
            {
                dataContractSerializer.WriteObject(memoryStream, this.DerivedParameters.ToList<DerivedParameter>());
                memoryStream.Seek(0L, SeekOrigin.Begin);
                return (IEnumerable<DerivedParameter>)dataContractSerializer.ReadObject(memoryStream);
            }
        }
        /// <summary>
        /// Rewinds the stream before reading, so a stream from SerializeDerivedParameters can be
        /// restored from more than once. The stream must be seekable, and it is not disposed here.
        /// </summary>
        public void RestoreDerivedParameters(Stream derivedParameterSerialization)
        {
            DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(List<DerivedParameter>));
            derivedParameterSerialization.Seek(0L, SeekOrigin.Begin);
            List<DerivedParameter> list = (List<DerivedParameter>)dataContractSerializer.ReadObject(derivedParameterSerialization);
            this.DerivedParameters = list;
        }
        /// <summary>
        /// Returns a stream positioned at its start; the caller owns the stream and must dispose
        /// it.
        /// </summary>
        public Stream SerializeDerivedParameters()
        {
            DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(List<DerivedParameter>));
            MemoryStream memoryStream = new MemoryStream();
            dataContractSerializer.WriteObject(memoryStream, this.DerivedParameters.ToList<DerivedParameter>());
            memoryStream.Seek(0L, SeekOrigin.Begin);
            return memoryStream;
        }
        /// <summary>
        /// MemberwiseClone copies references, so the clone shares Precisions and DerivedParameters
        /// with the original. Use CloneDerivedParameters for independent parameters.
        /// </summary>
        public object Clone()
        {
            return base.MemberwiseClone();
        }
    }
}
