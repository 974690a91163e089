/*
 * Event arguments that hold one value of any type, set at construction.
 */
using System;

namespace ValraVan.HLSMediaSource {
	public class GenericEventArgs<T> : EventArgs {

		private T value;
		public T Value { get { return value; } }

		public GenericEventArgs(T value) {
			this.value = value;
		}

	}
}
