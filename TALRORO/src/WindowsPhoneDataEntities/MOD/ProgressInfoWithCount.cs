/*
 * Adds item counts and a state text to the byte-based progress. Both counts are plain fields with
 * no thread-safe increment.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;

public class ProgressInfoWithCount : ProgressInfo
{

    private long totalCount;
    public long TotalCount { get => totalCount; set => totalCount = value; }

    private long doneCount;
    public long DoneCount { get => doneCount; set => doneCount = value; }

    private string state = string.Empty;
    public string State { get => state; set => state = value; }

    public ProgressInfoWithCount() { }
}
