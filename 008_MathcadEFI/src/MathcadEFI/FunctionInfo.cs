/*
 * Snapshots a native function description: the name, parameter and description pointers stay raw
 * pointers into native memory and are not copied into strings. argType has ten slots; the first
 * nArgs are filled and the rest stay 0.
 */
namespace MathcadEFI;

public partial class FunctionInfo
{
	public unsafe HINSTANCE__* hInstance;

	public unsafe sbyte* lpstrName;

	public unsafe sbyte* lpstrParameters;

	public unsafe sbyte* lpstrDescription;

	public uint returnType;

	public uint nArgs;

	public uint[] argType;

	public unsafe FunctionInfo(HINSTANCE__* hInstance, tagFUNCTIONINFO* pFuncInfo)
	{
		this.hInstance = hInstance;
		lpstrName = pFuncInfo->lpstrName;
		lpstrParameters = pFuncInfo->lpstrParameters;
		lpstrDescription = pFuncInfo->lpstrDescription;
		lpfnMyCFunction = pFuncInfo->lpfnMyCFunction;
		returnType = (uint)pFuncInfo->returnType;
		nArgs = pFuncInfo->nArgs;
		argType = new uint[10];
		for (uint i = 0u; i < nArgs; i++)
		{
			argType[i] = (uint)pFuncInfo->argTypes[i];
		}
	}
}
