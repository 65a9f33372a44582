/*
 * Declares the collections studio app's asynchronous operations, each resolving to an APIResult.
 * Most take their input as an untyped object, so the interface does not fix the shape of that
 * argument.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Collections.Studio.Interfaces
{
    public interface ICollectionsStudioApp
    {
        Task<APIResult> GetCollectionsInformation();
        Task<APIResult> GetCollectionAttributes(object obj);
        Task<APIResult> CreateCollection(object obj);
        Task<APIResult> GetCollectionDefinition(object obj);
        /// <summary>
        /// Receives the request object together with one uploaded file and a list of further
        /// uploaded files.
        /// </summary>
        Task<APIResult> CreateCollectionUsingDefinitionFile(object obj, IFormFile file, List<IFormFile> files);
        Task<APIResult> AddAttribute(object obj);
        Task<APIResult> DeleteAttribute(object obj);
        Task<APIResult> DeleteCollection(object obj);
        Task<APIResult> ModifyCollection(object obj);
        Task<APIResult> GetForeignCollections();
        Task<APIResult> GetI18n();
        Task<APIResult> ListBindings(object obj);
        Task<APIResult> CreateBinding(object obj);
        Task<APIResult> ListConnectionStrings(object obj);
        Task<APIResult> CreateConnectionString(object obj);
    }
}
