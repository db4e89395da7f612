namespace DorbeRex.Toolkit.Common
{
}
