// Stand-in for the MySQL connector's types that the import lines name. Nothing calls them, so they
// are opaque.
namespace sql
{
  internal struct Driver
  {
  }

  internal struct SQLException
  {
  }
}
