namespace Stringer
{
}
