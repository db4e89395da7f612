namespace DorbeRex.Search.DataAccess
{
}
