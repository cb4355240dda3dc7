/*
 * Keeps named long counters under a lock and hands out one child StatsBucket per time slot,
 * creating the child on the first call in that slot. A slot number is the current UTC tick count
 * divided by BucketSize, and children are stored by slot number in statBuckets.
 */
using System;
using System.Collections.Generic;

namespace MagHubShared
{
    public class StatsBucket
    {
        public Dictionary<long, StatsBucket> statBuckets = new Dictionary<long, StatsBucket>();

        private readonly long initialTimeBucketOffset;
        private object syncObj = new object();
        /// <summary>
        /// Starts below any slot a current time yields, so the first GetCurrentBucket call always
        /// sets up a bucket.
        /// </summary>
        private long bucketNumber = -9999L;
        private StatsBucket curBucket;

        private Dictionary<string, long> _stats = new Dictionary<string, long>();

        public TimeSpan BucketSize { get; private set; }
        public DateTime BucketTime { get; set; }

        public StatsBucket(TimeSpan bucketSize = default)
        {
            if (bucketSize == default) bucketSize = TimeSpan.FromMinutes(1);
            BucketSize = bucketSize;
            BucketTime = DateTime.UtcNow;
        }

        private long bucketFromDateTime()
        {
            return (DateTime.UtcNow.Ticks / BucketSize.Ticks) - initialTimeBucketOffset;
        }

        public StatsBucket GetCurrentBucket()
        {
            long currentBucketNumber = bucketFromDateTime();
            // The unlocked check covers the common case and is repeated inside the lock, so two
            // threads entering a new slot create only one bucket. The slot only moves forward: if
            // the clock goes back, the later bucket stays current.
            if (currentBucketNumber > bucketNumber)
            {
                lock (syncObj)
                {
                    if (currentBucketNumber > bucketNumber)
                    {
                        if (!statBuckets.TryGetValue(currentBucketNumber, out StatsBucket bucket))
                        {
                            bucket = new StatsBucket
                            {
                                BucketTime = new DateTime((currentBucketNumber + initialTimeBucketOffset) * BucketSize.Ticks)
                            };
                            statBuckets[currentBucketNumber] = bucket;
                        }
                        curBucket = bucket;
                        bucketNumber = currentBucketNumber;
                    }
                }
            }
            return curBucket;
        }

        public void SetStat(string key, long val)
        {
            lock (syncObj)
                _stats[key] = val;
        }

        public long GetStat(string key)
        {
            lock (syncObj)
            {
                // A key that was never set returns 0.
                _stats.TryGetValue(key, out long val);
                return val;
            }
        }
    }
}
