/*
 * A generic call result: success flag, description, typed value, optional stream and status.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;

public class FuncResult<T>
{
    public bool Result;
    public string Description = string.Empty;
    public T ObjValue;
    public System.IO.Stream GotDataToServer;
    public int status;
}
