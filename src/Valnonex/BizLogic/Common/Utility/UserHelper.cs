/*
 * Looks up user information from the data engine schema. GetCurrentUserName returns the current
 * principal's name unless the user type defines a DisplayExpression; in that case it evaluates the
 * expression against the current user's record. TypeId, ClassId and DisplayExpression are fetched
 * on first use and kept in static fields. GetLocationDefaultLanguage follows the user's location,
 * then the location assigned to that location, and so on, until one has a default culture, and
 * returns that culture's ID.
 */
namespace Valnonex.BizLogic.Common.Utility
{
	using System;
	using System.Data.SqlClient;

	using Valnonex.BizLogic.Common;
	using Valnonex.Common;

	using talnerex.SPS.DataLayer;
	using talnerex.SPS.Security;

	public static class UserHelper
	{
		private const string TypeName = "SPSUserType";

		/// <summary>
		/// Guid.Empty marks "not loaded", so a lookup that returns Guid.Empty is repeated on every
		/// access.
		/// </summary>
		private static Guid _typeId;
		private static Guid _classId;
		private static string _displayExpression;

		private static Guid TypeId
		{
			get
			{
				if (_typeId == Guid.Empty)
				{
					_typeId = SPSDataEngineSchemaReader.TypeGetIDFromName(TypeName);
				}
				return _typeId;
			}
		}

		private static Guid ClassId
		{
			get
			{
				if (_classId == Guid.Empty)
				{
					// Resolving the class goes through TypeId, so the first access loads both.
					_classId = SPSDataEngineSchemaReader.TypeGetClassIDFromID(TypeId);
				}
				return _classId;
			}
		}

		private static string DisplayExpression
		{
			get
			{
				// A null or empty expression is not cached, so the schema is asked again on every
				// call.
				if (string.IsNullOrEmpty(_displayExpression))
				{
					_displayExpression = SPSDataEngineSchemaReader.TypeGetMetaInfo(TypeName, "DisplayExpression");
				}
				return _displayExpression;
			}
		}

		public static string GetCurrentUserName()
		{
			var displayExpression = DisplayExpression;
			string userName = SpsPrincipal.Current.Identity.Name;

			if (!string.IsNullOrEmpty(displayExpression))
			{
				var objectRequest = new ObjectRequest(TypeId, SpsPrincipal.Current.Identity.UserObjectID, FragmentSelectOption.Default);
				objectRequest.FragmentRequestList[ClassId].ColumnSelectOption = ColumnSelectOption.FieldList;
				// The expression becomes a computed column, so that an expression E is requested
				// as "E as DisplayExpression" and read back by that name.
				objectRequest.FragmentRequestList[ClassId].AdditionalColumns = string.Format("{0} as DisplayExpression", displayExpression);

				objectRequest.Load();

				if (objectRequest.SpsObject.ObjectDataSet.Tables.Count > 0 &&
					objectRequest.SpsObject.ObjectDataSet.Tables[0].Rows.Count > 0)
				{
					string result = Convert.ToString(objectRequest.SpsObject.ObjectDataSet.Tables[0].Rows[0]["DisplayExpression"]);
					// With no row or an empty result, the principal's name is kept.
					if (!string.IsNullOrEmpty(result)) userName = result;
				}
			}

			return userName;
		}

		/// <summary>
		/// Gets the location default-language of the given user
		/// </summary>
		public static Guid GetLocationDefaultLanguage(Guid userId) {
			// The anchor row is the user's own location. Each recursive step moves to the location
			// assigned to the previous location's record, but only while that row's DefaultCulture
			// is null. The final join keeps only rows that have a culture.
			var query = @";with firstlanguage as
                                        (
                                        select loc.ID, loc.DefaultCulture, loc.[Expression-ObjectID] as ObjectId from SPSUserClassBase as usr
                                        join SPSCommonClassBase com
										join SPSLocationClassBase loc on com.Location = loc.ID   
										on usr.[Expression-ObjectID] = com.[Expression-ObjectID]                                        
										where usr.Id = @userId                                     
                                        union all
                                        select loc.ID, loc.DefaultCulture, loc.[Expression-ObjectID] as ObjectId from firstlanguage as lang
                                        join SPSCommonClassBase com 
										join SPSLocationClassBase loc on loc.ID = com.Location
										on com.[Expression-ObjectID] = lang.ObjectId
                                        
                                        where lang.DefaultCulture is null
                                        )

                                        select cult.ID, cult.Name, cult.Country, cult.Locale from firstlanguage as frst
                                        join SPSSystemCultureClassBase cult on cult.ID = frst.DefaultCulture
                                        ";

			var dataTable = DataLayerHelper.RunDirectSQLQuery(query, new[] { new SqlParameter("@userId", userId) });

            // Only exactly one culture row gives a result; none or several give Guid.Empty.
            if (dataTable == null) return Guid.Empty;
            if (dataTable.Rows.Count == 0) return Guid.Empty;
            if (dataTable.Rows.Count > 1) return Guid.Empty;

            return dataTable.Rows[0]["ID"].ParseGuid();
        }
	}
}
