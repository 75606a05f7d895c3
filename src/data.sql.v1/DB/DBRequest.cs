/*
 * Describes one database request: an operation type code, a target table, a list of named items
 * with values and optional actions, filters, and a transaction flag. Each request gets a new GUID
 * token at construction, and DataHelper.Execute copies it to the response. GetParentId uses these
 * tokens to find a sibling request. Items remember the first name they were given, so lookups by
 * search_item and search_item_value match both the current and the original name, ignoring case.
 */
using System;
using System.Collections.Generic;

namespace data.sql.v1.DB
{
    public class DBRequest
    {
        public int type = 0;
        public string token = "";
        public string table = "";
        public string condition = "";
        public bool transaction = false;

        public List<ItemDBRequest> items = new List<ItemDBRequest>();
        public List<ItemDBFilter> filters = new List<ItemDBFilter>();

        public string UserNameSession = "<<Por Defecto>>";
        public string UserPwdSession = "";

        public DBRequest()
        {
            // Gives each request a unique token, so GetParentId can point to one request in a
            // batch.
            this.token = System.Guid.NewGuid().ToString();
        }

        #region Class

        public class ItemDBFilter
        {
            public string name = "";
            public object value = "";
            public string type = "string";
        }
        public class ItemDBAction
        {
            public string name = "";
            public List<ItemDBRequest> args = new List<ItemDBRequest>();
        }
        public class ItemDBRequest
        {
            private int count = 0;
            private bool isDate = false;
            private string _name = "";
            private object _value = "";
            public string name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    // Only the first assignment sets originalName. An item named "ID" and later
                    // renamed to "ID_EMP" can still be found as "ID".
                    if (count == 0) 
                    {
                        originalName = value;
                        count++;
                    }
                }
            }

            public object value
            {
                get { return _value; }
                set { _value = value; }
            }

            public string originalName = "";
            public string type = "value";
            public ItemDBAction action = new ItemDBAction();
        }
        #endregion
        
        #region Functions

        //Obtiene el contenido de un elemento de la peticion
        public ItemDBRequest search_item(string name, List<ItemDBRequest> items = null)
        {
            // A null items list makes the lookup search this request's own items. The first item
            // whose name or originalName matches, ignoring case, is returned; null means no match.
            List<ItemDBRequest> _itemsRequest = this.items;

            if (items != null)
                _itemsRequest = items;

            foreach (ItemDBRequest it in _itemsRequest)
            {
                if (it.name.ToUpper() == name.ToUpper() ||
                    it.originalName.ToUpper() == name.ToUpper())
                    return it;
            }
            return null;
        }
        /// <summary>
        /// Same matching as search_item, but returns the item's value. A null result cannot tell a
        /// missing item from an item whose value is null.
        /// </summary>
        public object search_item_value(string name, List<ItemDBRequest> items = null)
        {
            List<ItemDBRequest> _itemsRequest = this.items;

            if (items != null)
                _itemsRequest = items;

            foreach (ItemDBRequest it in _itemsRequest)
            {
                if (it.name.ToUpper() == name.ToUpper() ||
                    it.originalName.ToUpper() == name.ToUpper())
                    return it.value;
            }
            return null;
        }

        public void add_filter(string _name = "", object _value = null, string _type = "value")
        {
            // Filters with an empty name are dropped without an error.
            if (_name.Length > 0)
            {
                var _addItem = new ItemDBFilter();
                _addItem.name = _name;
                _addItem.value = _value;
                _addItem.type = _type;

                filters.Add(_addItem);
            }
        }
        public void add_item(string _name = "", object _value = null, string _type = "value", ItemDBAction _action = null, string _originalName = null)
        {
            if (_name.Length > 0)
            {
                // Assigning name first also sets originalName through the setter; the explicit
                // originalName then overwrites it.
                if (_originalName == null)
                    _originalName = _name;

                var _addItem = new ItemDBRequest();
                _addItem.name = _name;
                _addItem.value = _value;
                _addItem.type = _type;
                // Unlike the field default, this sets action to null when no action is passed, so
                // DataActions methods that read action.args need an action on the item.
                _addItem.action = _action;
                _addItem.originalName = _originalName;

                items.Add(_addItem);
            }   
        }
        /// <summary>
        /// The same item instance is added, so later changes to it show up in every list that holds
        /// it.
        /// </summary>
        public void add_item(ItemDBRequest _item)
        {
            if (items != null)
                items.Add(_item);
        }
        /// <summary>
        /// Each entry becomes a new item of type "value" whose originalName is the key.
        /// </summary>
        public void add_item(Dictionary<string,object> _items)
        {
            if (items != null)
            {
                foreach (KeyValuePair<string, object> it in _items)
                {
                    var _item = new ItemDBRequest();
                    _item.name = it.Key;
                    _item.value = it.Value;

                    items.Add(_item);
                }
            }
        }
        public void add_item(List<ItemDBRequest> _items)
        {
            if (items != null)
            {
                foreach (ItemDBRequest it in _items)
                {
                    items.Add(it);
                }
            }
        }

        #endregion
    }
}
