using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mars.Common;
using Mars.Common.Collections.KNNGraph;
using Mars.Interfaces.Data;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using Mars.Numerics;
using NetTopologySuite.Geometries;

namespace Mars.Core.Data.Wrapper
{
   /// <summary>
   /// Keeps entity geometries by integer key and answers k-nearest queries, using a neighbour graph
   /// when every stored geometry is a point and a direct distance scan over all elements otherwise.
   /// </summary>
   public class KnnGraphWrapper : AbstractOperationWrapper, INearestOperation
   {
      #region Private methods

      #region Graph functions

      /// <summary>
      /// Graph object, which useful for space approximation calculations (nearest neighbors)
      /// </summary>
      private KnnGraph<double[], double> _graph;

      /// <summary>
      /// A flag - "rebuild index now or later"
      /// </summary>
      private bool _refresh;

      /// <summary>
      /// Non point geometries count
      /// </summary>
      private int _nonPointGeometriesCount;
      
      /// <summary>
      /// Get graph
      /// </summary>
      private KnnGraph<double[], double> Graph
      {
         // The graph is rebuilt lazily, so a run of inserts and removes costs one rebuild at the
         // next query instead of one per change. Queries share the read lock, so one of them
         // rebuilds while the others wait for it.
         get
         {
            lock (_elements)
            {
               if (_refresh)
               {
                  RebuildIndex();
               }
            }

            return _graph;
         }
      }

      /// <summary>
      /// Only point geometries are using
      /// </summary>
      private bool OnlyPointGeometries => _nonPointGeometriesCount == 0;

      /// <summary>
      /// Add key and data into collections. Correct the refresh flag.
      /// </summary>
      /// <param name="key">Key</param>
      /// <param name="data">IDomainData implementor object</param>
      /// <exception cref="ArgumentNullException"></exception>
      private void InsertInternal(int key, IDomainData data)
      {
         if (data == null)
         {
            throw new ArgumentNullException(nameof(data));
         }

         // Data without a geometry is silently ignored, so it never appears in Contains or in
         // query results.
         if (!(data is IGeometryData geoData))
         {
            return;
         }

         UpdateCount(true, geoData.Geometry);

         _elements.Add(key, geoData);

         // Marks the graph as stale; the rebuild happens on the next read of Graph.
         _refresh = true;
      }

      /// <summary>
      /// Remove key and element by key
      /// </summary>
      /// <param name="key">Integer</param>
      private void RemoveInternal(int key)
      {
         if (_elements.ContainsKey(key))
         {
            UpdateCount(false, _elements[key].Geometry);

            _elements.Remove(key);

            _refresh = true;
         }
      }

      /// <summary>
      /// Only points or non points count
      /// </summary>
      /// <param name="addNotRemove">true to increment, false to decrement</param>
      /// <param name="geometry">An instance of the <see cref="Geometry"/> class</param>
      private void UpdateCount(bool addNotRemove, Geometry geometry)
      {
         if (!(geometry is Point) && !(geometry is MultiPoint))
         {
            _nonPointGeometriesCount += (addNotRemove ? 1 : -1);
         }
      }

      /// <summary>
      /// Rebuild the inner Graph index
      /// </summary>
      private void RebuildIndex()
      {
         // The distance cache is sized to the element count, although a multi-point geometry adds
         // more than one item.
         var parameters = new KnnGraph<double[], double>.Parameters
         {
            KeepPrunedConnections = true,
            ExpandBestSelection = true,
            Kind = SelectionKind.Heuristic,
            EnableDistanceCacheForConstruction = true,
            InitialDistanceCacheSize = _elements.Count
         };

         _graph = new KnnGraph<double[], double>(
            Distance.Haversine,
            DefaultRandomGenerator.Instance,
            parameters);

         // Each coordinate becomes an item {X, Y, key}. A geometry with several coordinates
         // therefore adds several items that carry the same key.
         List<double[]> collection = _elements.SelectMany(pair =>
            PositionHelper.CoordinateEnumerable(pair.Value.Geometry)
               .Select(c => new[] { c.X, c.Y, pair.Key }))
            .ToList();

         _graph.AddItems(collection);

         _refresh = false;
      }
      #endregion
      #endregion

      /// <summary>
      /// Inner storage for platform processing data
      /// </summary>
      private readonly IDictionary<int, IGeometryData> _elements = new Dictionary<int, IGeometryData>();

      /// <summary>
      /// Synchronization lock object, because memory IO operations allowed outside
      /// </summary>
      private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

      /// <summary>
      ///    Default Ctor
      /// </summary>
      public KnnGraphWrapper()
      {
      }

      public override void Insert(int key, IDomainData data)
      {
         base.Insert(key, data);
         // Base insertion runs before the write lock is taken, so only this wrapper's own
         // collections are guarded by it.
         _lock.EnterWriteLock();
         try
         {
            InsertInternal(key, data);
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }
      public override void Remove(int key)
      {
         _lock.EnterWriteLock();
         RemoveInternal(key);
         _lock.ExitWriteLock();
      }

      public override bool Contains(int key)
      {
         try
         {
            _lock.EnterReadLock();
            return _elements.ContainsKey(key);
         }
         finally
         {
            _lock.ExitReadLock();
         }
      }

      public override void Clear()
      {
         try
         {
            _lock.EnterWriteLock();
            _elements.Clear();
            _nonPointGeometriesCount = 0;
            // Dropping the graph and setting the flag makes the next query build a fresh,
            // empty-based index.
            _graph = null;
            _refresh = true;
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      public override IEnumerable<IDomainData> ScanGeometries()
      {
         return _elements.Values;
      }

      public override IEnumerable<int> ScanKeys()
      {
         return _elements.Keys;
      }

      public override ProcessingTargetType PlatformDescriptor => ProcessingTargetType.Spatial;

      public override void Update(int key, IDomainData data)
      {
         try
         {
            _lock.EnterWriteLock();
            RemoveInternal(key);
            InsertInternal(key, data);
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      /// <summary>
      /// Validation runs here, eagerly, because NearestInternal is an iterator and would only throw
      /// once it is enumerated.
      /// </summary>
      public IEnumerable<int> Nearest(Position source, int k)
      {
         if (source == null)
         {
            throw new ArgumentNullException(nameof(source));
         }

         if (k < 0)
         {
            throw new ArgumentException("The k element counter cannot be negative",
                                        nameof(k));
         }

         return NearestInternal(source, k);
      }

      /// <summary>
      /// As an iterator, this method takes the read lock only when enumeration starts. It holds the
      /// lock until the caller finishes or disposes the enumeration, so writers wait for that.
      /// </summary>
      private IEnumerable<int> NearestInternal(Position source, int k)
      {
         if (k == 0)
         {
            yield break;
         }

         // This check runs before the read lock is taken.
         if (_elements.Count <= 0)
         {
            yield break;
         }

         try
         {
            _lock.EnterReadLock();
            IEnumerable<int> keys;

            if (OnlyPointGeometries)
            {
               var searchResult = Graph.KnnSearch(source.PositionArray, k)
                  .OrderBy(elem => elem.Distance);

               // The entity key is read back from the third slot of the stored item.
               keys = searchResult.Select(elem => (int)elem.Item[2]);
            }
            else
            {
               var searchPoint = new Point(source.X, source.Y);

               var ordered = _elements.OrderBy(pair => pair.Value.Geometry.Distance(searchPoint));

               // Elements are ranked by distance from the query point to the whole geometry, so
               // each key appears at most once here.
               keys = ordered.Select(pair => pair.Key).Take(k);
            }

            // In the graph branch, the k nearest items can share keys, so after de-duplication
            // fewer than k keys may come back. For example, with k = 3 and two items from entity
            // 5, at most two keys are returned.
            foreach (int key in keys.Distinct())
               yield return key;
         }
         finally
         {
            _lock.ExitReadLock();
         }
      }

      public override void Dispose()
      {
         _lock?.Dispose();
      }
   }
}
