using System;
using System.Collections.Generic;
using System.Linq;

namespace GarvoNo.Sdk.Playback
{
    internal static class SequenceMerger
    {
        public static IList<Sequence> Merge(this IList<Sequence> firstSequence, IList<Sequence> secondSequence)
        {
            // An empty input returns the other list itself, not a copy.
            if (firstSequence.Count == 0)
            {
                return secondSequence;
            }
            if (secondSequence.Count == 0)
            {
                return firstSequence;
            }
            // BinarySearch in FindSequences needs this list sorted by the Sequence comparer; a
            // passed List is used as is, without sorting.
            List<Sequence> sortedSecondList = secondSequence as List<Sequence> ?? new List<Sequence>(secondSequence);
            return MergeInternal(firstSequence, sortedSecondList).ToList();
        }

        public static IList<Sequence> MergeAll(params IList<Sequence>[] sequenceList)
        {
            // Folds left to right, so earlier lists take precedence and later ones only fill
            // remaining gaps; an empty params array throws.
            return sequenceList.Aggregate(Merge).ToList();
        }

        /// <summary>
        /// Finds all sequences equivalent to our output. In other word it handles when 2 sequences are linked together
        /// [5 to 25] and, [10 to 20], we will return [10 to 20] as the equivalent.
        /// Also [5 to 25] and [5 to 10] [15 to 20]
        /// will return [5 to 10] and [15 to 20].
        /// </summary>
        private static IEnumerable<Sequence> FindSequences(List<Sequence> inputSequence, Sequence sequenceToFind)
        {
            int index = inputSequence.BinarySearch(sequenceToFind);
            if (index >= 0)
            {
                // Output sequence is equivalent to an input sequence
                foreach (Sequence value in GetEquivalentSequence(inputSequence, index, sequenceToFind))
                {
                    yield return value;
                }
            }
            else
            {
                // Output sequence isn't equivalent to an input sequence
                // Find the first index of the sequences candidates.
                int firstIndex = ~index;
                // The complement gives the insertion point; stepping back one includes an input
                // range that starts before the gap but may still overlap it.
                if (firstIndex > 0)
                {
                    --firstIndex;
                }
                Sequence sequence = inputSequence[firstIndex];
                // Only the candidate's start is checked here; a candidate that ends before the gap
                // simply yields nothing in GetEquivalentSequence.
                if (sequence.Start >= sequenceToFind.End)
                {
                    // Output sequence doesn't match any input sequence, return empty.
                    yield break;
                }
                // Start at the index of the beginning of the sequence, or we could be missing a portion in the output.
                foreach (Sequence value in GetEquivalentSequence(inputSequence, firstIndex, sequenceToFind))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Gets a list of equivalent sequence starting at the specified position of the sequence to find.
        /// </summary>
        /// <param name="inputSequence">The input sequence.</param>
        /// <param name="index">The first index.</param>
        /// <param name="sequenceToFind">The sequence to find.</param>
        /// <returns></returns>
        private static IEnumerable<Sequence> GetEquivalentSequence(IList<Sequence> inputSequence, int index,
            ISequence sequenceToFind)
        {
            // The first index is always read, so callers must pass a valid index into a non-empty
            // list.
            do
            {
                Sequence foundSequence = inputSequence[index];
                // Ranges fully inside the gap are returned as they are; partial overlaps are
                // clipped, e.g. [5 to 25] against gap [10 to 20] becomes [10 to 20].
                if (foundSequence.Start >= sequenceToFind.Start && foundSequence.End <= sequenceToFind.End)
                {
                    // Perfect match.
                    yield return foundSequence;
                }
                else
                {
                    DateTime endTime = Min(foundSequence.End, sequenceToFind.End);
                    DateTime startTime = Max(foundSequence.Start, sequenceToFind.Start);
                    // Touching or disjoint ranges give no positive length and are skipped.
                    if (endTime > startTime)
                    {
                        // A copy is clipped so the entry in the second list keeps its own bounds.
                        Sequence resultSequence = new Sequence(foundSequence);
                        resultSequence.End = endTime;
                        resultSequence.Start = startTime;
                        yield return resultSequence;
                    }
                }
                ++index;
            } while ((index < inputSequence.Count) && (inputSequence[index].Start < sequenceToFind.End));
        }

        private static DateTime Max(DateTime dateTime1, DateTime dateTime2)
        {
            return (dateTime1 > dateTime2) ? dateTime1 : dateTime2;
        }

        /// <summary>
        /// Merge the two (sorted!) sequences, assuming the list position in ascending item order.
        /// The result includes all the first sequences, with their gaps filled by the matching portions of the second sequences.
        /// </summary>
        /// <param name="firstSequence">The first sequence.</param>
        /// <param name="secondSequence">The second sequence.</param>
        /// <returns></returns>
        private static IEnumerable<Sequence> MergeInternal(IEnumerable<Sequence> firstSequence,
            List<Sequence> secondSequence)
        {
            // Merge in non gap always recording.
            DateTime firstScanStart = firstSequence.First().Start;
            DateTime secondScanStart = secondSequence.First().Start;
            DateTime firstScanEnd = firstSequence.Last().End;
            DateTime secondScanEnd = secondSequence.Last().End;
            // Starting from the earliest of both lists lets the first gap cover second-list
            // recordings that begin before the first list does.
            DateTime lastSequenceEndTime = Min(firstScanStart, secondScanStart);
            foreach (Sequence sequence in firstSequence)
            {
                // Overlapping or adjacent ranges in the first list leave no gap; only a strictly
                // later start opens one.
                if (sequence.Start > lastSequenceEndTime)
                {
                    // Something missing on first sequence, let's see if any valid in the second one.
                    Sequence nonMatchingSequence = new Sequence();
                    nonMatchingSequence.Start = lastSequenceEndTime;
                    nonMatchingSequence.End = sequence.Start;
                    foreach (Sequence resultSequence in FindSequences(secondSequence, nonMatchingSequence))
                    {
                        yield return resultSequence;
                    }
                }
                yield return sequence;
                // Takes the last range's end even if an earlier one ended later, so gap detection
                // relies on the first list being sorted and non-overlapping.
                lastSequenceEndTime = sequence.End;
            }
            // Maybe have more on the second sequence.
            if (firstScanEnd < secondScanEnd)
            {
                Sequence nonMatchingSequence = new Sequence();
                nonMatchingSequence.Start = firstScanEnd;
                nonMatchingSequence.End = secondScanEnd;
                foreach (Sequence resultSequence in FindSequences(secondSequence, nonMatchingSequence))
                {
                    yield return resultSequence;
                }
            }
        }

        private static DateTime Min(DateTime dateTime1, DateTime dateTime2)
        {
            return (dateTime1 < dateTime2) ? dateTime1 : dateTime2;
        }
    }
}
