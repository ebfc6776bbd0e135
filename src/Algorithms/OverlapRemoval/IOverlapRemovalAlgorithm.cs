using System.Collections.Generic;
using System.Windows;

using i2.NuGraph.Algorithms;

namespace i2.NuGraph.Layout.Algorithms.OverlapRemoval
{
    /// <summary>
    /// Defines properties, methods and events common to algorithms that remove
    /// overlapping nodes.
    /// </summary>
    /// <typeparam name="TObject">The object type.</typeparam>
    public interface IOverlapRemovalAlgorithm<TObject> : IComputation
    {
        /// <summary>
        /// Gets the rectangles that where previously passed to the algorithm.
        /// </summary>
        /// <value>
        /// The dictionary of <see cref="Rect"/>s stored by the algorithm indexed on the
        /// object they are associated with.
        /// </value>
        IDictionary<TObject, Rect> Rectangles { get; }

        /// <summary>
        /// Gets the parameters that are used to control this iteration of the algorithm.
        /// </summary>
        /// <returns>The parameters that are used to control this iteration of the
        /// algorithm.</returns>
        IOverlapRemovalParameters GetParameters();
    }
    /// <summary>
    /// Defines properties, methods and events common to algorithms that remove
    /// overlapping nodes.
    /// </summary>
    /// <typeparam name="TObject">The object type.</typeparam>
    /// <typeparam name="TParam">
    /// The type of the algorithm's runtime parameter object.
    /// </typeparam>
    public interface IOverlapRemovalAlgorithm<TObject, TParam> : IOverlapRemovalAlgorithm<TObject>
        where TParam : IOverlapRemovalParameters
    {
        /// <summary>
        /// Gets a parameter object that controls parameters that affect the algorithm's
        /// execution.
        /// </summary>
        /// <value>
        /// An algorithm parameters instance of type <typeparamref name="TParam"/>.
        /// </value>
        TParam Parameters { get; }
    }
}
