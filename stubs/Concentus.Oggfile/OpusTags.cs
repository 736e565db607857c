// Stand-in for Concentus.Oggfile's OpusTags: the (empty) comment set written into the OpusTags header (RFC 7845 §5.2).
namespace Concentus.Oggfile;

public class OpusTags
{
}
