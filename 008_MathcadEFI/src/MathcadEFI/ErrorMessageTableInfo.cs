/*
 * Copies a native table of nErrorMessages C strings into managed strings, keeping the owning
 * module handle and the count.
 */
namespace MathcadEFI;

public class ErrorMessageTableInfo
{
	public unsafe HINSTANCE__* hInstance;

	public uint Count;

	public string[] ErrorMessage;

	public unsafe ErrorMessageTableInfo(HINSTANCE__* hInstance, uint nErrorMessages, sbyte** ErrorMessageTable)
	{
		this.hInstance = hInstance;
		Count = nErrorMessages;
		ErrorMessage = new string[nErrorMessages];
		for (uint i = 0u; i < nErrorMessages; i++)
		{
			ErrorMessage[i] = new string(ErrorMessageTable[i]);
		}
	}
}
