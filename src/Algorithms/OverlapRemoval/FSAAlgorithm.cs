/*
 * Declares an overlap-removal algorithm whose constructors pass the rectangle map and parameters
 * straight to OverlapRemovalAlgorithmBase.
 */
using System.Collections.Generic;
using System.Windows;

namespace i2.NuGraph.Layout.Algorithms.OverlapRemoval
{
	//------------------------------------------------------------------------------
	// Class: FSAAlgorithm
	//------------------------------------------------------------------------------
	public class FSAAlgorithm<TObject, TParam>
		: OverlapRemovalAlgorithmBase<TObject, TParam>
			where TParam : IOverlapRemovalParameters
	{
		public FSAAlgorithm(
			IDictionary<TObject, Rect> rectangles, TParam parameters)
			: base(rectangles, parameters)
		{}
	}

	/// <summary>
	/// Lets callers give only the object type, because the parameters are typed as
	/// IOverlapRemovalParameters itself.
	/// </summary>
	public class FSAAlgorithm<TObject>
		: FSAAlgorithm<TObject, IOverlapRemovalParameters>
	{
		public FSAAlgorithm(
			IDictionary<TObject, Rect> rectangles,
			IOverlapRemovalParameters parameters)
		: base(rectangles, parameters)
		{}
	}
}
