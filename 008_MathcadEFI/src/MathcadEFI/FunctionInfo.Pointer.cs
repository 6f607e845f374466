namespace MathcadEFI;

public partial class FunctionInfo
{
	/// <summary>
	/// The library's function: LRESULT f(void* result, const void* arg1, ...), cdecl.
	/// </summary>
	public unsafe void* lpfnMyCFunction;
}
