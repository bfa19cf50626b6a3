using System;

namespace AlmeZo.CALLEDOR.Utilities.Web
{
	/// <summary>
	/// this class just defined some constant value. 
	/// </summary>
	public class TableHeaderType
	{
		//this type would be used when user insert it to UI table.
		public static string CheckBox
		{
			// Static properties rather than const, so callers read these at run time instead of
			// having the text copied into their own build.
			get
			{
				return "checkbox";
			}
		}

		/// <summary>
		/// A separate value from CheckBox. An exact comparison with "checkbox" does not match it.
		/// </summary>
		public static string GreyCheckBox
		{
			get
			{
				return "greycheckbox";
			}
		}

		//for just display only.
		public static string Data
		{
			// Same text as TypeFieldValue.Data, so the two cannot be told apart by value.
			get
			{
				return "data";
			}
		}

		//this type define that would insert the radiobox, this controller would indicate that 
		//all radiobox would be mutex.
		public static string Radio
		{
			get
			{
				return "radio";	
			}
		}

		//this columen won't be displayed.
		public static string Hidden
		{
			// Same text as TypeFieldValue.Hidden.
			get
			{
				return "hidden";
			}
		}
		/// <summary>
		/// Returns "enable" with no trailing d. Anything matching on it must use that exact text.
		/// </summary>
		public static string Enabled
		{
			get
			{
				return "enable";
			}
		}
	}

	/// <summary>
	/// this class just defined as constant value that be used in insering cell of table.
	/// </summary>
	public class ElementFieldValue
	{
		/// <summary>
		/// The only value in this class. TypeFieldValue.CheckBox and RowAttribute.Check both return
		/// "Check", so they cannot be told apart by text either.
		/// </summary>
		public static string Text { get { return "text"; } }
	}

	/// <summary>
	/// this class just defined the constant value that be used to specify the column type
	/// in UI table.
	/// </summary>
	public class TypeFieldValue
	{
		//specify that this column should be checkbox.
		public static string CheckBox { get { return "Check"; } }

		//specify that this column should be got the value in another column.
		//and this column should be generate the textbox.		
		public static string Input{ get { return "input"; } }

		//only for display of need.
		public static string Data { get { return "data"; } }
        
		//specify that the value in this column is a reference of a image.
		public static string SatatusImage{ get { return "statusimage"; } }
		
		//in the same table, specify that the value in this column would be 
		//displayed in the column that has same ralational indicator.
		public static string InnerData{ get { return "innerdata"; } }

		//specify that this column won't display any thing and send the reference.  
		public static string Hidden { get { return "hidden"; } }

		//specify that this table is a jump menu.
		public static string JumpMenu { get { return "jumpMenu"; }}
	
		//specify that the value in this column would be treated a a notice.
		public static string ImageLink{ get { return "imglink"; } }

	}
	
	/// <summary>
	/// this class just defined the constant value that be used as TooltipDisplay row atttribute
	/// </summary>
	public class RowAttribute
	{
		//used as a notfiy flag when call DHTML function to display jump menu.
		public static string Target { get { return "target"; } }

		//used for ID in html
		public static string ID { get { return "ID"; } }

		//used for value in html
		public static string Value { get { return "Value"; } }

		//specify this is izedit table or table.
		public static string Type { get { return "Type"; } }
		
		//specify the element type.
		public static string Element { get { return "Element"; } }

		//defien one column would display as check box.
		public static string Check{ get { return "Check"; } }

		//defien img/href attribute tag in this table.
		public static string Image { get { return "img"; } }

		//defien GroupName attribute tag in this table.
		public static string GroupName { get { return "Groupname"; } }

		//defien Href attribute tag in this table.
		public static string HREF { get { return "HREF"; } }

		//define OnMouseOverJS attribut tag in TABLE
		public static string JSOnMoseOver { get { return "OnMouseOverJS"; } }

		//defien Alt attribute tag in this table.
		public static string Alt { get { return "Alt"; } }

		//defien Title attribut tag in this table
		public static string Title { get { return "Title"; } }

		//defien MenuID attribut tag in this table
		public static string MenuID { get { return "MenuID"; } }

		//defien Activate Menu JavaScript function name
		public static string JSActivateMenu { get { return "JS_ActivateMenu"; } }

		//defined Menu Title attribut
		public static string MenuTitle { get { return "MenuTitle";} }

		//defined JumpMenu attribut
		public static string JumpMenuItem { get { return "jump_menu_item"; } }
	
		//defined the javascript exexute when mouse over menu
		public static string JSMouseOver { get { return "JS_MouseOver"; } }
		
		//defined the javascript exexute when mouse out menu
		public static string JSMouseOut { get { return "JS_MouseOut"; } }	

		//defined target file
		public static string JumpDestination { get { return "JumpDest"; } }

	}
}
