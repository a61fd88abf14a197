// Stand-in for the Boost.Log logger types that the native CollarComms library keeps pointers to
// (README, "Stand-ins"): plain empty structs, so Flasher's m_logger compiles; it stays null.
namespace boost.log.v2_mt_nt5.sources
{
    public struct ay { }

    public struct ds { }
}
