/*
 * Gathers an S3 object's properties into one ObjectProperties result by issuing up to four
 * blocking requests in a fixed order: metadata, then ACL, tags and retention. Each step after
 * metadata runs only if every earlier step succeeded and the task configuration asks for that
 * property, so the first failure skips all later requests. A failure writes a step-specific
 * ErrorMessage, and HasError is set at the end from the shared success flag. The TaskConfiguration
 * given to the constructor decides which optional properties are fetched.
 */
using Amazon.S3;
using System;
using Amazon.S3.Model;
using System.Threading.Tasks;
using System.Net;

namespace pdrcmd
{
    /// <summary>
    /// Helper to get object properties such as ACL, taggings, retention, legalhold.
    /// </summary>
    public class ObjectPropertiesHelper
    {
        /// <summary>
        /// Task configuration.
        /// </summary>
        private TaskConfiguration _task = new TaskConfiguration();

        /// <summary>
        /// Initialize ObjectPropertiesHelper.
        /// </summary>
        public ObjectPropertiesHelper(TaskConfiguration task)
        {
            // Replaces the default TaskConfiguration made by the field initializer; its Required
            // flags gate each optional request below.
            _task = task;
        }

        /// <summary>
        /// Get object pros such as ACL, taggings, retention, legalhold.
        /// </summary>
        public ObjectProperties GetObjectProperties(
            string bucketName,
            string key,
            AmazonS3Client s3Client
            )
        {
            // Shared success flag: every later step checks it, so once one step fails the rest are
            // skipped and only that step's message is kept.
            bool bSucceed = true;
            ObjectProperties objectProperties = new ObjectProperties();

            // Get basic props.
            try
            {
                GetObjectMetadataRequest request = new GetObjectMetadataRequest();
                request.BucketName = bucketName;
                request.Key = key;

                // Blocks the calling thread until the async SDK call completes; any exception it
                // throws is caught below and recorded as a metadata failure.
                var response = s3Client.GetObjectMetadataAsync(request).GetAwaiter().GetResult();
                // A response that did not throw but has a non-OK status still counts as a failure,
                // with the status code appended to the message.
                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    // Metadata is copied only when the task asks for it, while ContentType is
                    // recorded from every OK response.
                    if (_task.MetadataRequired)
                    {
                        objectProperties.Metadata = response.Metadata;
                    }

                    objectProperties.ContentType = response.Headers.ContentType;
                }
                else
                {
                    bSucceed = false;
                    objectProperties.ErrorMessage = "Failed to get object metadata (GetObjectProperties): " + response.HttpStatusCode.ToString();
                }
            }
            catch (Exception ex)
            {
                bSucceed = false;
                objectProperties.ErrorMessage = "Failed to get object metadata (GetObjectProperties): " + ex.Message;
            }

            // Get ACL
            if (bSucceed && _task.ACLRequired)
            {
                // Runs only when the metadata step succeeded and the task needs ACLs; otherwise
                // ACL is left unset on the result.
                try
                {
                    GetACLRequest request = new GetACLRequest();
                    request.BucketName = bucketName;
                    request.Key = key;

                    var response = s3Client.GetACLAsync(request).GetAwaiter().GetResult();
                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        objectProperties.ACL = response.AccessControlList;
                    }
                    else
                    {
                        bSucceed = false;
                        objectProperties.ErrorMessage = "Failed to get object acl (GetObjectProperties): " + response.HttpStatusCode.ToString();
                    }
                }
                catch (Exception ex)
                {
                    bSucceed = false;
                    objectProperties.ErrorMessage = "Failed to get object acl (GetObjectProperties): " + ex.Message;
                }
            }

            // Get Tags
            if (bSucceed && _task.TagsRequired)
            {
                // Same gating as the ACL step: skipped if metadata or ACL retrieval failed, or if
                // tags are not required.
                try
                {
                    GetObjectTaggingRequest request = new GetObjectTaggingRequest();
                    request.BucketName = bucketName;
                    request.Key = key;

                    var response = s3Client.GetObjectTaggingAsync(request).GetAwaiter().GetResult();
                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        objectProperties.Tags = response.Tagging;
                    }
                    else
                    {
                        bSucceed = false;
                        objectProperties.ErrorMessage = "Failed to get object tags (GetObjectProperties): " + response.HttpStatusCode.ToString();
                    }
                }
                catch (Exception ex)
                {
                    bSucceed = false;
                    objectProperties.ErrorMessage = "Failed to get object tags (GetObjectProperties): " + ex.Message;
                }
            }

            // Get LockObject retention.
            if (bSucceed && _task.ObjectLockRequired)
            {
                // Retention is the last step, so it runs only when all earlier requested steps
                // succeeded.
                try
                {
                    GetObjectRetentionRequest request = new GetObjectRetentionRequest();
                    request.BucketName = bucketName;
                    request.Key = key;

                    var response = s3Client.GetObjectRetentionAsync(request).GetAwaiter().GetResult();
                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        objectProperties.Retention = response.Retention;
                    }
                    else
                    {
                        bSucceed = false;
                        objectProperties.ErrorMessage = "Failed to get object retention (GetObjectProperties): " + response.HttpStatusCode.ToString();
                    }
                }
                catch (Amazon.S3.AmazonS3Exception ex)
                {
                    // An AmazonS3Exception with this error code is not counted as a failure: the
                    // flag is set back to true and Retention stays null, so an object without lock
                    // settings yields a result with no error. Any other S3 error code is recorded
                    // as a retention failure.
                    if (String.Compare("NoSuchObjectLockConfiguration", ex.ErrorCode) == 0)
                    {
                        // Do not take it as an exception.
                        bSucceed = true;
                        objectProperties.Retention = null;
                    }
                    else
                    {
                        bSucceed = false;
                        objectProperties.ErrorMessage = "Failed to get object retention (GetObjectProperties): " + ex.Message;
                    }
                }
                catch (Exception ex)
                {
                    bSucceed = false;
                    objectProperties.ErrorMessage = "Failed to get object retention (GetObjectProperties): " + ex.Message;
                }
            }

            // HasError is the inverse of the success flag; when it is true, properties from the
            // failing step onward were never fetched and remain unset.
            objectProperties.HasError = !bSucceed;
            return objectProperties;
        }
    }
}
