/*
 * Numbers the eight deployable packages; GetPublishData maps each value to its folder, zip path
 * and URL.
 */
namespace SystemUpdateService.Helper
{
    public enum ClientApi
    {
        Web = 1,
        Authorization = 2,
        WorkflowApi = 3,
        ERPApi = 4,
        ArchiveApi = 5,
        PMSAPI = 6,
        RecruitmentAPI = 7,
        TrainingAPI = 8
    }
}
