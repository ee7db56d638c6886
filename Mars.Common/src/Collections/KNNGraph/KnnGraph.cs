using System;
using System.Collections.Generic;
using System.Linq;

namespace Mars.Common.Collections.KNNGraph {
    /// <summary>
    /// A navigable small-world graph over items (hierarchical layers as in HNSW) that answers
    /// k-nearest-neighbour queries for an arbitrary distance function.
    /// </summary>
    /// <typeparam name="TItem">Type of the stored items.</typeparam>
    /// <typeparam name="TDistance">Type of the distance values.</typeparam>
    public class KnnGraph<TItem, TDistance> where TDistance : IComparable<TDistance> {
        /// <summary>
        /// Settings of the graph construction and search.
        /// </summary>
        public class Parameters {
            /// <summary>Neighbours per node on the upper layers; the bottom layer keeps twice as many.</summary>
            public int M { get; set; } = 10;

            /// <summary>Candidates kept while searching the neighbours of a new node.</summary>
            public int ConstructionPruning { get; set; } = 100;

            /// <summary>
            /// Candidates kept while answering a query (at least k). When it reaches the item count,
            /// the search returns the exact k nearest.
            /// </summary>
            public int SearchPruning { get; set; } = 100;

            /// <summary>How neighbours are chosen among the candidates.</summary>
            public SelectionKind Kind { get; set; } = SelectionKind.Simple;

            /// <summary>Heuristic selection: a new node also considers the neighbours of its candidates.</summary>
            public bool ExpandBestSelection { get; set; }

            /// <summary>Heuristic selection: fill free neighbour slots with the candidates it discarded.</summary>
            public bool KeepPrunedConnections { get; set; }

            /// <summary>Remember distances between stored items while adding items.</summary>
            public bool EnableDistanceCacheForConstruction { get; set; }

            /// <summary>Initial capacity of the distance cache.</summary>
            public int InitialDistanceCacheSize { get; set; } = 1024;
        }

        /// <summary>
        /// One hit of <see cref="KnnSearch"/>.
        /// </summary>
        public class SearchResult {
            /// <summary>The stored item.</summary>
            public TItem Item { get; internal set; }

            /// <summary>Distance from the query to the item.</summary>
            public TDistance Distance { get; internal set; }
        }

        private readonly Func<TItem, TItem, TDistance> _distance;
        private readonly DefaultRandomGenerator _random;
        private readonly Parameters _parameters;
        private readonly List<TItem> _items = new List<TItem>();

        // Neighbour lists per node and layer with the distance to each neighbour: _links[node][layer].
        private readonly List<List<Neighbour>[]> _links = new List<List<Neighbour>[]>();
        private Dictionary<(int, int), TDistance> _cache;
        private int _entryPoint = -1;

        /// <summary>
        /// Creates an empty graph.
        /// </summary>
        /// <param name="distance">Distance between two items.</param>
        /// <param name="random">Source of the random layer of each new node.</param>
        /// <param name="parameters">Settings; defaults when null.</param>
        public KnnGraph(Func<TItem, TItem, TDistance> distance, DefaultRandomGenerator random,
            Parameters parameters) {
            _distance = distance ?? throw new ArgumentNullException(nameof(distance));
            _random = random ?? DefaultRandomGenerator.Instance;
            _parameters = parameters ?? new Parameters();
        }

        /// <summary>
        /// Inserts the items into the graph.
        /// </summary>
        public void AddItems(IEnumerable<TItem> items) {
            if (_parameters.EnableDistanceCacheForConstruction) {
                _cache = new Dictionary<(int, int), TDistance>(Math.Max(0, _parameters.InitialDistanceCacheSize));
            }

            foreach (var item in items) {
                _items.Add(item);
                Insert(_items.Count - 1);
            }

            // The cache only serves the construction.
            _cache = null;
        }

        /// <summary>
        /// The k stored items nearest to <paramref name="item"/>, nearest first.
        /// </summary>
        public IList<SearchResult> KnnSearch(TItem item, int k) {
            if (k <= 0 || _entryPoint < 0) {
                return new List<SearchResult>();
            }

            Func<int, TDistance> toQuery = node => _distance(item, _items[node]);
            var entry = new Neighbour(_entryPoint, toQuery(_entryPoint));
            for (var layer = _links[_entryPoint].Length - 1; layer > 0; layer--) {
                entry = SearchLayer(toQuery, new[] { entry }, 1, layer, null)[0];
            }

            var ef = Math.Max(k, _parameters.SearchPruning);
            var visited = new HashSet<int>();
            var found = SearchLayer(toQuery, new[] { entry }, ef, 0, visited);
            if (ef >= _items.Count && visited.Count < _items.Count) {
                // A pruned graph may leave nodes unreachable; the exact answer must include them.
                found.AddRange(Enumerable.Range(0, _items.Count).Where(node => !visited.Contains(node))
                    .Select(node => new Neighbour(node, toQuery(node))));
                found.Sort(CompareByDistance);
            }

            return found.Take(k)
                .Select(pair => new SearchResult { Item = _items[pair.Id], Distance = pair.Distance })
                .ToList();
        }

        private void Insert(int node) {
            var level = RandomLevel();
            var links = new List<Neighbour>[level + 1];
            for (var layer = 0; layer <= level; layer++) {
                links[layer] = new List<Neighbour>();
            }

            _links.Add(links);
            if (_entryPoint < 0) {
                _entryPoint = node;
                return;
            }

            Func<int, TDistance> toNode = other => _distance(_items[node], _items[other]);
            var topLevel = _links[_entryPoint].Length - 1;
            var entries = new List<Neighbour> {
                new Neighbour(_entryPoint, toNode(_entryPoint))
            };
            for (var layer = topLevel; layer > level; layer--) {
                entries = SearchLayer(toNode, entries, 1, layer, null);
            }

            for (var layer = Math.Min(level, topLevel); layer >= 0; layer--) {
                entries = SearchLayer(toNode, entries, _parameters.ConstructionPruning, layer, null);
                links[layer].AddRange(SelectNeighbours(node, entries, layer, _parameters.ExpandBestSelection));

                foreach (var neighbour in links[layer]) {
                    var theirs = _links[neighbour.Id][layer];
                    theirs.Add(new Neighbour(node, neighbour.Distance));
                    if (theirs.Count > MaxConnections(layer)) {
                        theirs.Sort(CompareByDistance);
                        _links[neighbour.Id][layer] = SelectNeighbours(neighbour.Id, theirs, layer, false);
                    }
                }
            }

            if (level > topLevel) {
                _entryPoint = node;
            }
        }

        /// <summary>
        /// Beam search on one layer: the ef nodes nearest to the target found from the entries,
        /// nearest first.
        /// </summary>
        private List<Neighbour> SearchLayer(Func<int, TDistance> toTarget,
            IEnumerable<Neighbour> entries, int ef, int layer, HashSet<int> visited) {
            visited ??= new HashSet<int>();
            var candidates = new PriorityQueue<int, TDistance>();
            var result = new PriorityQueue<int, TDistance>(
                Comparer<TDistance>.Create((a, b) => b.CompareTo(a)));
            foreach (var entry in entries) {
                if (visited.Add(entry.Id)) {
                    candidates.Enqueue(entry.Id, entry.Distance);
                    result.Enqueue(entry.Id, entry.Distance);
                }
            }

            while (result.Count > ef) {
                result.Dequeue();
            }

            while (candidates.TryDequeue(out var current, out var currentDistance)) {
                result.TryPeek(out _, out var farthest);
                if (result.Count >= ef && currentDistance.CompareTo(farthest) > 0) {
                    break;
                }

                foreach (var link in _links[current][layer]) {
                    var neighbour = link.Id;
                    if (!visited.Add(neighbour)) {
                        continue;
                    }

                    var distance = toTarget(neighbour);
                    result.TryPeek(out _, out farthest);
                    if (result.Count < ef || distance.CompareTo(farthest) < 0) {
                        candidates.Enqueue(neighbour, distance);
                        result.Enqueue(neighbour, distance);
                        if (result.Count > ef) {
                            result.Dequeue();
                        }
                    }
                }
            }

            var list = new List<Neighbour>(result.Count);
            while (result.TryDequeue(out var node, out var distance)) {
                list.Add(new Neighbour(node, distance));
            }

            list.Reverse();
            return list;
        }

        /// <summary>
        /// Chooses the neighbours of a node from candidates sorted nearest first; expand adds the
        /// candidates' neighbours to the heuristic's choice (done for new nodes only, as it is costly).
        /// </summary>
        private List<Neighbour> SelectNeighbours(int node, List<Neighbour> candidates, int layer,
            bool expand) {
            var max = MaxConnections(layer);
            if (_parameters.Kind == SelectionKind.Simple) {
                return candidates.Take(max).ToList();
            }

            if (expand) {
                var known = new HashSet<int>(candidates.Select(pair => pair.Id)) { node };
                var expansion = candidates
                    .SelectMany(pair => _links[pair.Id][layer])
                    .Select(link => link.Id)
                    .Where(known.Add)
                    .Select(other => new Neighbour(other, NodeDistance(node, other)))
                    .ToList();
                candidates = candidates.Concat(expansion).ToList();
                candidates.Sort(CompareByDistance);
            }

            var selected = new List<Neighbour>();
            var pruned = new List<Neighbour>();
            foreach (var candidate in candidates) {
                if (selected.Count >= max) {
                    break;
                }

                var keep = true;
                for (var i = 0; keep && i < selected.Count; i++) {
                    keep = candidate.Distance.CompareTo(NodeDistance(candidate.Id, selected[i].Id)) < 0;
                }

                (keep ? selected : pruned).Add(candidate);
            }

            if (_parameters.KeepPrunedConnections) {
                selected.AddRange(pruned.Take(max - selected.Count));
            }

            return selected;
        }

        /// <summary>
        /// Distance between two stored items, from the cache while one is built.
        /// </summary>
        private TDistance NodeDistance(int a, int b) {
            if (_cache == null) {
                return _distance(_items[a], _items[b]);
            }

            var key = a < b ? (a, b) : (b, a);
            if (!_cache.TryGetValue(key, out var distance)) {
                distance = _distance(_items[a], _items[b]);
                _cache[key] = distance;
            }

            return distance;
        }

        private int MaxConnections(int layer) {
            return layer == 0 ? 2 * _parameters.M : _parameters.M;
        }

        /// <summary>
        /// Draws the top layer of a new node: exponentially rarer the higher the layer.
        /// </summary>
        private int RandomLevel() {
            var lambda = 1 / Math.Log(Math.Max(2, _parameters.M));
            return (int)(-Math.Log(1 - _random.NextDouble()) * lambda);
        }

        private readonly record struct Neighbour(int Id, TDistance Distance);

        private static int CompareByDistance(Neighbour a, Neighbour b) {
            return a.Distance.CompareTo(b.Distance);
        }
    }
}
