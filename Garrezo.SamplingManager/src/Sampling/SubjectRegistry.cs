/*
 * Tracks, per Zalsavio id, which subject channel ids exist and how many holders currently reserve
 * each one. Initialize empties both maps and refills the channel map from the engine's configured
 * SubjectChannel data sources. ReserveSubjects and ReleaseSubjects then raise and lower reference
 * counts and return only the ids that become newly held or fully released. A shared instance is
 * created on first use of Instance. Initialize must run before reserving, since reservations are
 * recorded only for known channel ids.
 */
using System;

using EVRALIX.Common.Zalsavio;
using EVRALIX.ZalsavioEngine;
using System.Collections.Generic;
using System.Linq;
using Garrezo.Logger;

namespace Sampling
{
    internal class SubjectRegistry
    {
        /// <summary>
        /// Created by the first read of Instance and reused after that.
        /// </summary>
        private static SubjectRegistry instance;
        /// <summary>
        /// Per Zalsavio id, the ids of its SubjectChannel data sources; ReserveSubjects records
        /// reservations only for ids found here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Guid, List<long>> subjectChannelIds =
            new System.Collections.Generic.Dictionary<Guid, List<long>>();

        /// <summary>
        /// Per Zalsavio id, the reservation entries with their counts; ReleaseSubjects drops an
        /// entry when its count reaches zero, and ReleaseSubject drops it regardless of count.
        /// </summary>
        private readonly Dictionary<Guid, List<SubjectReservation>>
            reservations =
                new Dictionary<Guid, List<SubjectReservation>>(); // subjectId list

        public SubjectRegistry()
        {
        }

        /// <summary>
        /// The constructor is public, so an instance built directly has its own maps, separate from
        /// this one.
        /// </summary>
        public static SubjectRegistry Instance
        {
            get
            {
                SubjectRegistry registry = instance;
                if (registry == null)
                {
                    registry = new SubjectRegistry();
                    instance = registry;
                }

                return registry;
            }
        }

        /// <summary>
        /// Lists are cleared in place rather than their keys removed, so a Zalsavio id from an
        /// earlier run stays as a key with an empty list; ReserveSubjects then treats it as known
        /// but finds no channel ids, returns every requested id and records nothing.
        /// </summary>
        public void Initialize(IZalsavioEngine zalsavioEngine)
        {
            GarrezoLogger.InfoFormat(EmbeddedResourceReader.ReadString(12806)
            );
            using (System.Collections.Generic.Dictionary<Guid, List<long>>.Enumerator channelEnumerator =
                   subjectChannelIds.GetEnumerator())
            {
                while (channelEnumerator.MoveNext())
                {
                    channelEnumerator.Current.Value.Clear();
                }
            }

            using (Dictionary<Guid, List<SubjectReservation>>.Enumerator reservationEnumerator =
                   reservations.GetEnumerator())
            {
                while (reservationEnumerator.MoveNext())
                {
                    reservationEnumerator.Current.Value.Clear();
                }
            }

            // With no engine the maps stay emptied and no channels are loaded.
            if (zalsavioEngine == null)
            {
                return;
            }
           
            using (System.Collections.Generic.IEnumerator<IZalsavioDescriptor> zalsavioEnumerator =
                   zalsavioEngine.EnumerateAvailableFahis().GetEnumerator())
            {
                while (zalsavioEnumerator.MoveNext())
                {
                    IZalsavioDescriptor zalsavio = zalsavioEnumerator.Current;
                    using (System.Collections.Generic.IEnumerator<ZalsavioDataSource> sourceEnumerator =
                           zalsavioEngine.Configuration.EnumerateConfiguredDataSources(zalsavio.ZalsavioId)
                               .GetEnumerator())
                    {
                        while (sourceEnumerator.MoveNext())
                        {
                            ZalsavioDataSource source = sourceEnumerator.Current;
                            if (ZalsavioDataSourceType.SubjectChannel == source.SourceType)
                            {
                                // A key is created only on the first SubjectChannel source, so a
                                // Zalsavio with none gets no key from this call.
                                if (!subjectChannelIds.ContainsKey(zalsavio.ZalsavioId))
                                {
                                    subjectChannelIds.Add(zalsavio.ZalsavioId, new List<long>());
                                }

                                subjectChannelIds[zalsavio.ZalsavioId].Add(source.Id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the ids the caller still has to start: all requested ids, minus those already
        /// held with a nonzero count. Example with count 1: request {1, 2} while id 1 has count 1;
        /// id 1 rises to 2 and is dropped, id 2 gets a new entry with count 1 if it is a known
        /// channel, and {2} is returned.
        /// </summary>
        public List<long> ReserveSubjects(Guid zalsavioId,
            IList<long> subjectIds, uint count)
        {
            List<long> result = new List<long>();
            result.AddRange(subjectIds);
            // For an unknown Zalsavio id every requested id is returned and nothing is recorded.
            if (!subjectChannelIds.ContainsKey(zalsavioId))
            {
                return result;
            }

            if (!reservations.ContainsKey(zalsavioId))
            {
                reservations.Add(zalsavioId,
                    new List<SubjectReservation>());
            }

            List<SubjectReservation> zalsavioReservations = reservations[zalsavioId];
            using (List<SubjectReservation>.Enumerator reservationEnumerator = zalsavioReservations.GetEnumerator())
            {
                while (reservationEnumerator.MoveNext())
                {
                    SubjectReservation reservation = reservationEnumerator.Current;
                    if (subjectIds.Contains(reservation.Id))
                    {
                        // An entry with count zero is logged as an error and raised by count, but
                        // its id stays in the result, so the caller starts it again.
                        if (reservation.ReferenceCount == 0U)
                        {
                            GarrezoLogger.ErrorFormat(EmbeddedResourceReader.ReadString(12849),
                                reservation.Id);
                            reservation.ReferenceCount += count;
                        }
                        else
                        {
                            // Counts rise by the given count, not by one.
                            reservation.ReferenceCount += count;

                            GarrezoLogger.InfoFormat(
                                EmbeddedResourceReader.ReadString(12995), reservation.Id,
                                reservation.ReferenceCount);

                            result.Remove(reservation.Id);
                        }
                    }
                }
            }

            // Ids left in the result that are not channel ids of this Zalsavio are still returned
            // but get no reservation.
            using (List<long>.Enumerator idEnumerator = result.GetEnumerator())
            {
                while (idEnumerator.MoveNext())
                {
                    long subjectId = idEnumerator.Current;
                    if (subjectChannelIds[zalsavioId].Contains(subjectId))
                    {
                        SubjectReservation reservation = new SubjectReservation
                        {
                            Id = subjectId, ReferenceCount = count
                        };

                        zalsavioReservations.Add(reservation);
                        GarrezoLogger.InfoFormat(EmbeddedResourceReader.ReadString(12995),
                            reservation.Id, reservation.ReferenceCount);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the ids the caller has to stop: requested ids with no entry, plus ids whose
        /// count falls to exactly zero. Example with count 1: release {1, 3} while id 1 has count 2
        /// and id 3 has no entry; id 1 drops to 1 and is kept, and {3} is returned.
        /// </summary>
        public IList<long> ReleaseSubjects(Guid zalsavioId,
            IList<long> subjectIds, uint count)
        {
            // For an unknown Zalsavio id the input list object itself is returned.
            if (!reservations.ContainsKey(zalsavioId))
            {
                return subjectIds;
            }

            List<SubjectReservation> zalsavioReservations = reservations[zalsavioId];
            List<SubjectReservation> released = new List<SubjectReservation>();
            // The held ids are taken before any count changes, so an id released in this call is
            // added to the result only once, by the loop below.
            List<long> activeIds = (from reservation in zalsavioReservations select reservation.Id
            ).ToList();
            List<long> result = (from subjectId in subjectIds
                where !activeIds.Contains(subjectId)
                select subjectId).ToList();
            using (List<SubjectReservation>.Enumerator reservationEnumerator = zalsavioReservations.GetEnumerator())
            {
                while (reservationEnumerator.MoveNext())
                {
                    SubjectReservation reservation = reservationEnumerator.Current;
                    if (subjectIds.Contains(reservation.Id))
                    {
                        // An entry already at zero is logged as an error and is neither returned
                        // nor removed.
                        if (reservation.ReferenceCount == 0u)
                        {
                            GarrezoLogger.ErrorFormat(EmbeddedResourceReader.ReadString(13149),
                                reservation.Id);
                        }
                        else
                        {
                            reservation.ReferenceCount -= count;

                            GarrezoLogger.InfoFormat(
                                EmbeddedResourceReader.ReadString(12995), reservation.Id,
                                reservation.ReferenceCount);

                            // Only a count that lands exactly on zero frees the entry and reports
                            // the id.
                            if (reservation.ReferenceCount == 0u)
                            {
                                result.Add(reservation.Id);
                                released.Add(reservation);
                            }
                        }
                    }
                }
            }

            // Entries are removed after the loop because removing from a list while enumerating it
            // makes the enumerator throw.
            if (released.Any<SubjectReservation>())
            {
                using (System.Collections.Generic.IEnumerator<SubjectReservation> releasedEnumerator =
                    released.GetEnumerator())
                {
                    while (releasedEnumerator.MoveNext())
                    {
                        SubjectReservation reservation = releasedEnumerator.Current;
                        reservations[zalsavioId].Remove(reservation);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes the first entry with this id whatever its count, unlike ReleaseSubjects, and
        /// tells the caller nothing about whether to stop it; an unknown Zalsavio id or subject id
        /// only returns.
        /// </summary>
        public void ReleaseSubject(Guid zalsavioId, long subjectId)
        {
            if (!reservations.ContainsKey(zalsavioId))
            {
                return;
            }

            var reservation = reservations[zalsavioId].FirstOrDefault(candidate
                => candidate.Id == subjectId);
            if (reservation == null)
            {
                GarrezoLogger.InfoFormat(EmbeddedResourceReader.ReadString(13299), subjectId);
                return;
            }

            reservations[zalsavioId].Remove(reservation);
            GarrezoLogger.InfoFormat(EmbeddedResourceReader.ReadString(13447), subjectId);
        }
    }
}
