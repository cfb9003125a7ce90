/*
 * Outcome codes for ordering a capture and for capturing at once.
 */
namespace FenleZo.Sim
{
    public enum CaptureOrderResult { Ok, Full, Weak, Invalid }
    public enum CaptureResult { Ok, Full, Invalid }
}
