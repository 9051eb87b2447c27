/*
 * Button sets a message can offer: a single OK, or Yes and No.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    public enum MessageButtons
    {
        OK,
        YesNo,
    }
}
