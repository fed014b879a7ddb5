/*
 * Base class for view models that carries a total_count value and a dictionary of extra named
 * values, each kept with its type.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;

namespace DRAROLIO.Core.Data
{
    public class BaseViewModel
    {
        public int total_count { get; set; }

        [NotMapped]
        public Dictionary<string, Tuple<Type, object>> _additionalProperties = new Dictionary<string, Tuple<Type, object>>();
    }
}
