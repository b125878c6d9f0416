/*
 * Marks the instruction the backward walk is examining, plus an optional earlier prefix position
 * that stepping back starts from instead.
 */
using System;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{Current}")]
	public class CollectionNeedle
	{
		private Instruction _current;
		private Instruction _shifted;

		public CollectionNeedle(Instruction start) => _current = start;
		
		public Instruction Current => _current;

		public Instruction Shifted => _shifted;

		public int PopCount => _current.PopCountFor();

		public int PushCount => _current.PushCountFor();

		public void SetShifted(Instruction shifted)
		{
			_shifted = shifted;
		}

		/// <summary>
		/// At the method's first instruction Previous is null and SetCurrent throws
		/// ArgumentNullException.
		/// </summary>
		public void Advance()
		{
			var used = _shifted ?? _current;
			SetCurrent(used.Previous);
		}

		public void SetCurrent(Instruction ins)
		{
			if(ins == null)
				throw new ArgumentNullException(nameof(ins));

			_current = ins;
			_shifted = null;
		}
	}
}
