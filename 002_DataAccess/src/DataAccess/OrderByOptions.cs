/*
 * Sort direction values, ascending as 1 and descending as 2.
 */
namespace Phoenix.DataAccess
{	
	public enum OrderByOptions
	{ 
		ASC = 1,
		DESC = 2
	}
}
