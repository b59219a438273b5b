/*
 * Enumerations shared across the app: actions for ActionsOfApplication, gender, report period,
 * column changes, dependency kinds and search modes.
 */
namespace Zaldevik
{
	public enum TypeActionApplication
	{
		Exit,
		AllSave, 
		Update,
		Load
	}
	public enum GenderEnum
	{
		Female,
		Male
	}
}

namespace Zaldevik.Classes
{
	public enum PeriodDate
	{
		Месяц,
		Год
	}
	public enum TypeChangeColumn
	{
		ADD,
		DROP,
		RENAME
	}
	public enum TypeDepend
	{
		Purchase,
		Item
	}
	public enum TypeSearching
	{
		OnlyText,
		OnlyCategories,
		CategoriesAndText
	}
}
