#pragma warning disable 1591

namespace SwitchToolkit {
	
	
	/// <summary>Fallback static access to resources; otherwise see Resources class</summary>
	[global::System.Runtime.CompilerServices.CompilerGenerated()]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Android.Resource.Designer", "8.0.0.0")]
	public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant {
	}
}
#pragma warning restore 1591
