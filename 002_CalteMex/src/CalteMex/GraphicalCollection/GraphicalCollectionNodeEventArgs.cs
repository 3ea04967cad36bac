/*
 * Event data carrying one GraphicalCollectionNode, set once by the constructor and read-only
 * afterward.
 */
using System;

namespace CalteMex.GraphicalCollection {
	public sealed class GraphicalCollectionNodeEventArgs : EventArgs {
		/// <summary>
		/// Stores node as given, without a null check.
		/// </summary>
		public GraphicalCollectionNodeEventArgs(GraphicalCollectionNode node) {
			Node = node;
		}

		public GraphicalCollectionNode Node { get; }
	}
}
