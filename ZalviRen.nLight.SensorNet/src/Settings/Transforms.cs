using System;
using System.Collections;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings {
	/// <summary>
	/// Represents a transformation from input setting value(s) to output setting value(s).
	/// This class is generic in order to support:
	///   - transformations from 1 input to 1 output,
	///   - transformations from 2 inputs to 1 output,
	///   - etc.
	/// Please do not subclass unless it is absolutely required.
	/// </summary>
	public class SettingTransform {

		/// <summary>
		/// Constructs a SettingTransform object that can transform
		/// a group of <see cref="SettingValue">setting values</see> into almost any other type. Although
		/// this object is capable of holding any transformation logic, it may be somewhat cumbersome to construct.
		/// Therefore, please subclass this object if you are implementing a mapping whereby you can implement
		/// (hopefully most of) the logic in the transform class, which will reduce the need to create
		/// explicit instances of the SettingTransform class.
		/// </summary>
		/// <param name="srcEncodings">Describes the set of input <see cref="SettingValue">setting values</see>. This parameter can be null (not recommended). Frankly, it is useful, see remarks.</param>
		/// <param name="dstEncodings">Describes the set of output <see cref="SettingValue">setting values</see>. This parameter can be null (not recommended). Frankly, it is useful, see remarks.</param>
		/// <param name="transformDelegate">Describes the transformation algorithm.</param>
		/// <remarks>
		/// Although you can technically specify null for <paramref name="srcEncodings"/> and <paramref name="dstEncodings"/>, it is highly recommended that you do this only if there is absolutely no other way to express the transform using <see cref="SettingTransformWithInverse"/>.
		/// The benefit of explicitly declaring the encodings involved in the transformation is two-fold:
		/// <list type="bullet">
		/// <item>Consumers of your <see cref="SettingTransform">transformation</see> do not need to go over the entire pole configuration to check that no needed input <see cref="SettingValue">settings</see> are missing.</item>
		/// <item>Once your <see cref="SettingTransform">transformation</see> is done processing a pole configuration, it automatically validates that the expected output settings are present. This is helpful because the alternative is for your <paramref name="transformDelegate"/> to produce output <see cref="SettingValue">setting</see> objects and neglect to hand them back in a collection. This would cause the entire pole configuration to be tossed out silently! Therefore, it is wise to leverage this service, if possible.</item>
		/// </list>
		/// </remarks>
		public SettingTransform(SettingEncoding[] srcEncodings, SettingEncoding[] dstEncodings, SettingTransformDelegate transformDelegate) {
			// The constructor stores the arrays as given and checks nothing. Run and
			// FindSrcIndicesAllOrNothing treat a null array as "not declared".
			this.SrcEncodings = srcEncodings;
			this.DstEncodings = dstEncodings;
			this.TransformDelegate = transformDelegate;
		}

		/// <summary>
		/// Describes the set of input <see cref="SettingValue">setting values</see>. This parameter can be null (not recommended). Frankly, it is useful, see remarks.
		/// </summary>
		/// <remarks>
		/// Although you can technically specify null for <paramref name="SrcEncodings"/>, it is highly recommended that you do this only if there is absolutely no other way to express the transform using <see cref="SettingTransformWithInverse"/>.
		/// The benefit of explicitly declaring the encodings involved in the transformation is two-fold:
		/// <list type="bullet">
		/// <item>Consumers of your <see cref="SettingTransform">transformation</see> do not need to go over the entire pole configuration to check that no needed input <see cref="SettingValue">settings</see> are missing.</item>
		/// <item>Once your <see cref="SettingTransform">transformation</see> is done processing a pole configuration, it automatically validates that the expected output settings are present. This is helpful because the alternative is for your <see cref="SettingTransform.TransformDelegate"/> to produce output <see cref="SettingValue">setting</see> objects and neglect to hand them back in a collection. This would cause the entire pole configuration to be tossed out silently! Therefore, it is wise to leverage this service, if possible.</item>
		/// </list>
		/// </remarks>
		public SettingEncoding[] SrcEncodings { get; private set; }

		/// <summary>
		/// Describes the set of output <see cref="SettingValue">setting values</see>. This parameter can be null (not recommended). Frankly, it is useful, see remarks.
		/// </summary>
		/// <remarks>
		/// Although you can technically specify null for <paramref name="DstEncodings"/>, it is highly recommended that you do this only if there is absolutely no other way to express the transform using <see cref="SettingTransformWithInverse"/>.
		/// The benefit of explicitly declaring the encodings involved in the transformation is two-fold:
		/// <list type="bullet">
		/// <item>Consumers of your <see cref="SettingTransform">transformation</see> do not need to go over the entire pole configuration to check that no needed input <see cref="SettingValue">settings</see> are missing.</item>
		/// <item>Once your <see cref="SettingTransform">transformation</see> is done processing a pole configuration, it automatically validates that the expected output settings are present. This is helpful because the alternative is for your <see cref="SettingTransform.TransformDelegate"/> to produce output <see cref="SettingValue">setting</see> objects and neglect to hand them back in a collection. This would cause the entire pole configuration to be tossed out silently! Therefore, it is wise to leverage this service, if possible.</item>
		/// </list>
		/// </remarks>
		public SettingEncoding[] DstEncodings { get; private set; }

		/// <summary>
		/// Describes the transformation algorithm.
		/// </summary>
		protected SettingTransformDelegate TransformDelegate { get; private set; }

		/// <summary>
		/// Applies the current <see cref="SettingTransform"/> against the given pole settings, removing any source 
		/// <see cref="Settings.SettingValue"/> objects and adding any destination <see cref="Settings.SettingValue"/> objects.
		/// 
		/// When <paramref name="targetFields"/> is specified, the <see cref="SettingTransform"/> only applies if: the destination
		/// of the transform, specified by the <see cref="DstEncodings"/> property, is a subset of the <see cref="SettingField"/>
		/// objects specified by the <paramref name="targetFields"/> collection. In this way, a known target <see cref="SettingField"/>
		/// collection can be used to filter <see cref="SettingTransform"/> objects that are not of interest to the caller.
		/// This is convenient for some operations that require a single set of <see cref="SettingField"/> object (e.g. broadcasting
		/// <see cref="SettingValue"/> data to a Pole).
		/// </summary>
		/// <param name="poleSettings"></param>
		/// <param name="targetFields"></param>
		public void Apply(List<SettingValue> poleSettings, IEnumerable<SettingField> targetFields = null) {

			// Compute the transform
			var producedValues = Run(poleSettings, targetFields);
			// An empty result means the transform did not apply: inputs were missing, or
			// DstEncodings are not all among targetFields. Returning here leaves poleSettings
			// exactly as it was.
			if (producedValues.Count == 0) {
				// No transform was performed, so exit without removing the input settings
				return;
			}

			// Find inputs indexes
			var srcValueIndexes = FindSrcIndicesAllOrNothing(poleSettings);

			// Remove inputs already found (reverse order is important for compactness)
			srcValueIndexes.Sort((a, b) => b.CompareTo(a));
			// Indices are removed from highest to lowest, so each RemoveAt leaves the indices
			// still to be removed unchanged. In ascending order, removing index 0 would shift
			// index 2 to 1, and the wrong item would be removed next.
			srcValueIndexes.ForEach(poleSettings.RemoveAt);

			// Add back the produced values
			poleSettings.AddRange(producedValues);
		}

		/// <summary>
		/// Transforms the values in the given <param name="poleSettings"></param> collection. The colleciton
		/// is not modified in any way.
		///
		/// When <paramref name="targetFields"/> is specified, the <see cref="SettingTransform"/> only applies if: the destination
		/// of the transform, specified by the <see cref="DstEncodings"/> property, is a subset of the <see cref="SettingField"/>
		/// objects specified by the <paramref name="targetFields"/> collection. In this way, a known target <see cref="SettingField"/>
		/// collection can be used to filter <see cref="SettingTransform"/> objects that are not of interest to the caller.
		/// This is convenient for some operations that require a single set of <see cref="SettingField"/> object (e.g. broadcasting
		/// <see cref="SettingValue"/> data to a Pole).
		/// </summary>
		/// <param name="poleSettings"></param>
		/// <param name="targetFields"></param>
		public IList<SettingValue> Run(IList<SettingValue> poleSettings, IEnumerable<SettingField> targetFields = null) {

			// Check if input exists
			if (poleSettings.Count == 0) {
				// Empty input gives an empty result, which Apply treats as "not applicable".
				return new SettingValue[] { };
			}

			// Test case: if the destination fields are explicitly defined as an valid sub set of the target setting fields...
			if (targetFields != null && DstEncodings != null && !Array.TrueForAll(DstEncodings, enc => targetFields.Exists(f => f.Encoding == enc))) {
				// ...then the destination encodings cannot be written to the target pole, and so this transform is not applicable
				return new SettingValue[] { };
			}

			// Find inputs (and verify that all inputs are there)
			var srcValues = FindSrcValuesAllOrNothing(poleSettings);
			// Fewer matches than SrcEncodings yields an empty list. A partial input set is never
			// handed to the delegate.
			if (srcValues.Count == 0) {
				// Nothing to transform
				return new SettingValue[] { };
			}

			// Compute the transform
			var producedValues = TransformDelegate(srcValues);

			// Validate
			if (DstEncodings != null) {
				ValidateProducedValues(producedValues, DstEncodings);
			}
			// When DstEncodings is given, the result has exactly one value per DstEncodings entry, in the same
			// order, all on one pole.
			return producedValues;
		}

		/// <summary>
		/// Returns either every input in SrcEncodings order (every setting when SrcEncodings is null), or an empty list. Matching too many
		/// values throws inside FindSrcIndicesAllOrNothing.
		/// </summary>
		private IList<SettingValue> FindSrcValuesAllOrNothing(IList<SettingValue> poleSettings) {
			if (SrcEncodings == null) {
				// No declared inputs: the whole pole configuration is the input
				return new List<SettingValue>(poleSettings);
			}
			// Find inputs indexes
			var srcValueIndexes = FindSrcIndicesAllOrNothing(poleSettings);

			// Verify inputs
			if (srcValueIndexes.Count != SrcEncodings.Length) {
				return new SettingValue[] { };
			}

			// Find inputs
			var srcValues = srcValueIndexes.ConvertAll(ix => poleSettings[ix]);

			// Sort the inputs so that they are in the same order as SrcEncodings (so that the delegate knows for certain how to pull each value out).
			srcValues.Sort(v => SrcEncodings.IndexOf(v.Encoding), false);

			// Revalidate
			ValidateProducedValues(srcValues, SrcEncodings);

			// Proceed
			return srcValues;
		}

		/// <summary>
		/// Every setting is checked against every source encoding, so matches are found wherever
		/// they sit in the list. Example: SrcEncodings {A, B} over [A, x, B] gives indices [0, 2].
		/// [A, x] gives fewer than 2, so the list is cleared. [A, A, B] gives 3, which throws: the
		/// same encoding on two poles in one list is rejected, not guessed at.
		/// </summary>
		private List<int> FindSrcIndicesAllOrNothing(IList<SettingValue> poleSettings) {
			var srcValueIndexes = new List<int>();
			if (SrcEncodings == null) {
				// No declared inputs: every setting is an input
				for (int i = 0; i < poleSettings.Count; i++) {
					srcValueIndexes.Add(i);
				}
				return srcValueIndexes;
			}
			for (int i = 0; i < poleSettings.Count; i++) {
				foreach (var enc in SrcEncodings) { // this needs to be a nested loop in order to catch the case:  x :: o :: o :: x
					if (poleSettings[i].Encoding == enc) {
						srcValueIndexes.Add(i);
					}
				}
			}

			// The count equals SrcEncodings.Length only when each encoding matched exactly once,
			// or when duplicates exactly offset a missing one. The revalidation in
			// FindSrcValuesAllOrNothing catches the second case.
			if (srcValueIndexes.Count < SrcEncodings.Length) {
				// sets do not match, this transform does not apply (it's all or nothing)
				srcValueIndexes.Clear();
			} else if (srcValueIndexes.Count > SrcEncodings.Length) {
				// Yikes!
				throw new SettingValueTransformException("Matched too many values");
			}

			return srcValueIndexes;
		}

		/// <summary>
		/// Checks count, order and pole in that order. Order matters because delegates and callers
		/// index values positionally against the encoding arrays.
		/// </summary>
		private static void ValidateProducedValues(IList<SettingValue> producedValues, IList<SettingEncoding> expectedEncodings) {
			if (producedValues.Count != expectedEncodings.Count) {
				throw new SettingValueTransformException("Unexpected number of values");
			}

			for (int i = 0; i < producedValues.Count; i++) {
				if (producedValues[i].Encoding != expectedEncodings[i]) {
					throw new SettingValueTransformException("Unexpected encoding");
				}
			}

			// All values must share one pole, so a transform never merges or splits settings
			// across poles.
			var poleNumber = producedValues[0].PoleNumber;
			for (int i = 1; i < producedValues.Count; i++) {
				if (producedValues[i].PoleNumber != poleNumber) {
					throw new SettingValueTransformException("Unexpected pole number");
				}
			}
		}
	}

	/// <summary>
	/// Represents a [possibly lossy] transformation of <see cref="SettingValue"/> objects, with a known inverse ([possibly lossy]
	/// transformatino in the other direction). Such transformations exist when an abstracted setting has a different underlying
	/// representation in the setting value (e.g. per-channel GFX values are transformed to per-pole GFX values such that the low trim on channel 1 becomes the PCD setting on the **pole**).
	/// 
	/// Implementing this abstract class will ensure that any embedded multi-value knowledge is well-represented as well-defined
	/// setting transforms.
	/// </summary>
	public abstract class SettingTransformWithInverse {

		/// <summary>
		/// Represents the core algorithm for the forward transform. See <see cref="SettingTransform.TransformDelegate" />.
		/// </summary>
		/// <param name="vals"></param>
		/// <returns></returns>
		protected abstract IList<SettingValue> Run(IList<SettingValue> vals);

		/// <summary>
		/// Represents the core algorithm for the inverse transform. See <see cref="SettingTransform.TransformDelegate" />.
		/// </summary>
		/// <param name="vals"></param>
		/// <returns></returns>
		protected abstract IList<SettingValue> RunInverse(IList<SettingValue> vals);

		/// <summary>
		/// The same pair of arrays serves both directions; the inverse simply swaps their roles.
		/// </summary>
		protected SettingTransformWithInverse(SettingEncoding[] srcEncodings, SettingEncoding[] dstEncodings) {
			this.SrcEncodings = srcEncodings;
			this.DstEncodings = dstEncodings;
		}

		/// <summary>
		/// Describes the set of input <see cref="SettingValue">setting values</see>.
		/// </summary>
		/// <remarks>
		/// It is recommended that this property return an actual, non-null array.
		/// The benefit of explicitly declaring the encodings involved in the transformation is two-fold:
		/// <list type="bullet">
		/// <item>Consumers of your <see cref="SettingTransform">transformation</see> do not need to go over the entire pole configuration to check that no needed input <see cref="SettingValue">settings</see> are missing.</item>
		/// <item>Once your <see cref="SettingTransform">transformation</see> is done processing a pole configuration, it automatically validates that the expected output settings are present. This is helpful because the alternative is for your <see cref="SettingTransformWithInverse"/> to produce output <see cref="SettingValue">setting</see> objects and neglect to hand them back in a collection. This would cause the entire pole configuration to be tossed out silently! Therefore, it is wise to leverage this service, if possible.</item>
		/// </list>
		/// </remarks>
		public SettingEncoding[] SrcEncodings { get; private set; }

		/// <summary>
		/// Describes the set of output <see cref="SettingValue">setting values</see>.
		/// </summary>
		/// <remarks>
		/// It is recommended that this property return an actual, non-null array.
		/// The benefit of explicitly declaring the encodings involved in the transformation is two-fold:
		/// <list type="bullet">
		/// <item>Consumers of your <see cref="SettingTransform">transformation</see> do not need to go over the entire pole configuration to check that no needed input <see cref="SettingValue">settings</see> are missing.</item>
		/// <item>Once your <see cref="SettingTransform">transformation</see> is done processing a pole configuration, it automatically validates that the expected output settings are present. This is helpful because the alternative is for your <see cref="SettingTransformWithInverse"/> to produce output <see cref="SettingValue">setting</see> objects and neglect to hand them back in a collection. This would cause the entire pole configuration to be tossed out silently! Therefore, it is wise to leverage this service, if possible.</item>
		/// </list>
		/// </remarks>
		public SettingEncoding[] DstEncodings { get; private set; }

		/// <summary>
		/// Gets a <see cref="SettingTransform"/> that represents the forward transform.
		/// </summary>
		public SettingTransform Transform {
			// A new SettingTransform is built on every access, bound to this object's Run.
			get {
				return new SettingTransform(SrcEncodings, DstEncodings, Run);
			}
		}

		/// <summary>
		/// Gets a <see cref="SettingTransform"/> that represents the backward (aka inverse) transform.
		/// </summary>
		public SettingTransform TransformInverse {
			get {
				// Source and destination are swapped, so the inverse consumes the forward
				// transform's output encodings and produces its input encodings.
				return new SettingTransform(DstEncodings, SrcEncodings, RunInverse);
			}
		}

		/// <summary>
		/// Applies the forward (per <see cref="Run"/>) transformation against the specified pole settings.
		/// 
		/// See <see cref="SettingTransform.Apply"/> for the complete list of remarks.
		/// </summary>
		/// <param name="poleSettings">The collection of setting values, which will be removed from and added to accordingly.</param>
		/// <param name="targetFields"/>
		public void Apply(List<SettingValue> poleSettings, IEnumerable<SettingField> targetFields = null) {
			// The forward transform removes the SrcEncodings values and adds the DstEncodings
			// values.
			Transform.Apply(poleSettings, targetFields);
		}

		/// <summary>
		/// Applies the backward (per <see cref="RunInverse"/>) transformation against the specified pole settings.
		/// 
		/// See <see cref="SettingTransform.Apply"/> for the complete list of remarks.
		/// </summary>
		/// <param name="poleSettings">The collection of setting values, which will be removed from and added to accordingly.</param>
		/// <param name="targetFields"/>
		public void ApplyInverse(List<SettingValue> poleSettings, IEnumerable<SettingField> targetFields = null) {
			// The inverse removes the DstEncodings values and adds back the SrcEncodings values.
			TransformInverse.Apply(poleSettings, targetFields);
		}
	}

	/// <summary>
	/// Similar to <see cref="SettingTransformWithInverse"/>, but adapted specifically for the simple case of a 1:1 setting transformation. Inherit from this class
	/// in order to simplify the expression of a transformation. This is also preferred in terms of efficiency, because the input validation, output validation, and filtering are barf-coded to the simple use case.
	/// </summary>
	public abstract class OneToOneSettingTransformWithInverse : SettingTransformWithInverse {

		/// <summary>
		/// Represents the core algorithm of the transformation. Given an input setting value, produces an output setting value.
		/// </summary>
		/// <param name="val">Setting value in the source encoding type.</param>
		/// <returns>Setting value in the destination encoding type.</returns>
		protected abstract SettingValue Run(SettingValue val);

		/// <summary>
		/// Represents the core algorithm of the reverse transformation. Given an output setting value, produces an input setting value.
		/// </summary>
		/// <param name="val">Setting value in the destination encoding type.</param>
		/// <returns>Setting value in the source encoding type.</returns>
		protected abstract SettingValue RunInverse(SettingValue val);

		/// <summary>
		/// Wraps each single encoding in a one-element array, so validation guarantees exactly one
		/// input and one output.
		/// </summary>
		protected OneToOneSettingTransformWithInverse(SettingEncoding srcEncoding, SettingEncoding dstEncoding)
			: base(new SettingEncoding[] { srcEncoding }, new SettingEncoding[] { dstEncoding }) {
		}

		/// <summary>
		/// vals always holds exactly one value here, because the input count is validated before
		/// the delegate runs.
		/// </summary>
		protected override IList<SettingValue> Run(IList<SettingValue> vals) {
			return new SettingValue[] { this.Run(vals[0]) };
		}

		/// <summary>
		/// Same single-value guarantee as Run, with the encoding roles swapped.
		/// </summary>
		protected override IList<SettingValue> RunInverse(IList<SettingValue> vals) {
			return new SettingValue[] { this.RunInverse(vals[0]) };
		}
	}
}
