/*
 * Enumerations shared across the app: actions for ActionsOfApplication, gender, report period,
 * column changes, dependency kinds, search modes and the outcome of adding a purchase.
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
	public enum CallbackPurchasesAdding
	{
		AlreadyExist, Success, Error
	}
	public enum TypeSearching
	{
		OnlyText,
		OnlyCategories,
		CategoriesAndText
	}
}
