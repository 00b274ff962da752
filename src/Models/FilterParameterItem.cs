/*
 * Converts filter parameters both ways, for single items or whole lists, between any database type
 * that implements the shared filter-parameter interface and this flat item type. The shared fields
 * are copied one to one. The data source id is copied only when the database object is a report
 * filter parameter; otherwise the item keeps zero on the way in and the id is dropped on the way
 * out.
 */
using Fast.Database.Interfaces;
using Fast.Database.Models;

namespace Fast.Models
{
    public class FilterParameterItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int FilterId { get; set; }
        public string Preview { get; set; } = "";
        public int DataSourceId { get; set; }
        public string Value1 { get; set; } = "";
        public string? Value2 { get; set; }

        public static FilterParameterItem ConvertDbParamToParamItem<T>(T dbParam) where T : IFilterParameter
        {
            FilterParameterItem item = new();
            item.Id = dbParam.Id;
            item.Name = dbParam.Name;
            item.FilterId = dbParam.FilterId;
            item.Preview = dbParam.Preview;
            item.Value1 = dbParam.Value1;
            item.Value2 = dbParam.Value2;

            if (dbParam is ReportFilterParameter repParam)
            {
                item.DataSourceId = repParam.DataSourceId;
            }
            return item;
        }

        /// <summary>
        /// The output keeps the order and length of the input, and an empty list gives an empty
        /// list.
        /// </summary>
        public static List<FilterParameterItem> ConvertDbParamsToParamItems<T>(List<T> dbParams) where T : IFilterParameter
        {
            List<FilterParameterItem> items = [];
            foreach (var dbParam in dbParams)
            {
                items.Add(ConvertDbParamToParamItem(dbParam));
            }
            return items;
        }

        /// <summary>
        /// The new() constraint lets this method create the T instance. The data source id is set
        /// afterwards because the object initializer can reach only the interface's members.
        /// </summary>
        public static T ConvertParamItemToDbParam<T>(FilterParameterItem item) where T : IFilterParameter, new()
        {
            var dbParam = new T
            {
                Id = item.Id,
                Name = item.Name,
                FilterId = item.FilterId,
                Preview = item.Preview,
                Value1 = item.Value1,
                Value2 = item.Value2
            };

            if (dbParam is ReportFilterParameter repParam)
            {
                repParam.DataSourceId = item.DataSourceId;
            }
            return dbParam;
        }

        public static List<T> ConvertParamItemsToDbParams<T>(List<FilterParameterItem> items) where T : IFilterParameter, new()
        {
            List<T> dbParams = [];
            foreach (var item in items)
            {
                dbParams.Add(ConvertParamItemToDbParam<T>(item));
            }
            return dbParams;
        }
    }
}
