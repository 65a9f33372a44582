/*
 * Defines the permission and request shapes used for authorization. AuthorizationPermission keeps
 * six action flags, all false at construction, and exposes them through a string indexer so a
 * caller can read or set a flag by action name. The remaining classes carry inputs: a resource
 * type, a type, name and action triple, or a policy dictionary with a list of actions.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authorization
{
    public class AuthorizationPermission
    {
        public bool Read { get; set; }
        public bool Write { get; set; }
        public bool Update { get; set; }
        public bool Delete { get; set; }
        public bool Execute { get; set; }
        public bool Access { get; set; }

        /// <summary>
        /// Every flag starts false, so a new instance grants no action until one is set.
        /// </summary>
        public AuthorizationPermission()
        {
            Read = false;
            Write = false;
            Update = false;
            Delete = false;
            Execute = false;
            Access = false;
        }

        /// <summary>
        /// Names match exactly and case-sensitively; for example this["Write"] returns Write, but
        /// this["write"] or any unknown name returns false.
        /// </summary>
        public bool this[string action]
        {
            get
            {
                return action switch
                {
                    "Read" => Read,
                    "Write" => Write,
                    "Update" => Update,
                    "Delete" => Delete,
                    "Execute" => Execute,
                    "Access" => Access,
                    _ => false
                };
            }
            // Assigning to an unrecognised name changes nothing and throws nothing, so a
            // misspelled action is silently dropped.
            set
            {
                switch (action)
                {
                    case "Read":
                        Read = value;
                        break;
                    case "Write":
                        Write = value;
                        break;
                    case "Update":
                        Update = value;
                        break;
                    case "Delete":
                        Delete = value;
                        break;
                    case "Access":
                        Access = value;
                        break;
                    case "Execute":
                        Execute = value;
                        break;
                }
            }
        }
    }

    public class GetAuthorizationByResourceTypeModel
    {
        public ResourceType ResourceType { get; set; }
        public GetAuthorizationByResourceTypeModel()
        {

        }
    }

    public class IsAuthorizedModel
    {
        /// <summary>
        /// All three are nullable with no defaults, so any member left unset stays null.
        /// </summary>
        public string? ResourceType { get; set; }
        public string? ResourceName { get; set; }
        public string? Action { get; set; }

        public IsAuthorizedModel()
        {
        }


    }

    public class IsPolicyAuthorizedModel
    {
        /// <summary>
        /// Both stay null until assigned, since the constructor sets nothing.
        /// </summary>
        public Dictionary<string, object>? Policy { get; set; }
        public List<string>? Actions { get; set; }

        public IsPolicyAuthorizedModel()
        {
        }


    }

}
