/*
 * Defines the marker attribute for extension methods, usable on assemblies, classes and methods.
 */
using System;

namespace System.Runtime.CompilerServices {
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method)]
	public sealed class ExtensionAttribute : Attribute {
		public ExtensionAttribute() {
		}
	}
}
