/*
 * Connects the main form's six events to the RabbitMQ, MongoDB and UUM models. Three load handlers
 * fill the view with the current account details, and three change handlers rotate a password and
 * then reload. The MongoDB details held by the view are shared state: both UUM handlers build a
 * UumModel from their connection string, so the UUM operator cannot be loaded or changed until the
 * MongoDB details have loaded. Each handler wraps its work in a catch that logs the exception and
 * shows its message.
 */
using System;

using log4net;

using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;
using Siemens.SiPass.Utility.CredentialChangeTool.MongoDb;
using Siemens.SiPass.Utility.CredentialChangeTool.Uum;
using Siemens.SiPass.Utility.CredentialChangeTool.View;

namespace Siemens.SiPass.Client.Monitoring.Presenter
{
    public class MainPresenter
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MainPresenter));
        private readonly IMainForm _view;
        private readonly IRabbitMQModel _rabbitMQModel;
        private readonly IMongoDbModel _mongoDbModel;
        private readonly ServiceStopStart _serviceStopStart;

        public MainPresenter(IMainForm view, IScriptFilesHandle scriptHandle)
        {
            _view = view;
            _rabbitMQModel = new RabbitMQModel(scriptHandle);
            _mongoDbModel = new MongoDbModel(scriptHandle);
            _serviceStopStart = new ServiceStopStart();
            _view.OnLoadRabbitMQDetails += LoadRabbitMQDetails;
            _view.OnLoadMongoDBDetails += LoadMongoDBDetails;
            _view.OnLoadUUMDetails += LoadUUMDetails;
            _view.OnChangeRabbitMQPassword += ChangeRabbitMQPassword;
            _view.OnChangeMongoDBPassword += ChangeMongoDBPassword;
            _view.OnChangeUUMPassword += ChangeUUMPassword;
        }

        private void LoadRabbitMQDetails(object sender, EventArgs e)
        {
            try
            {
                var rabbitMQUserInfo = _rabbitMQModel.FetchRabbitMQUserInfo(_view.LogOnUserDetails);
                if (rabbitMQUserInfo == null)
                    _view.ErrorMessage = "The RabbitMQ user details could not be read";
                // A null result still replaces the view's details, clearing earlier values, and
                // the error text set above stays visible.
                _view.RabbitMQUserInfo = rabbitMQUserInfo;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to load the rabbitmq user details - Error message:{0}", ex.Message);
                _view.ShowMessage(ex.Message);
            }
        }

        private void LoadMongoDBDetails(object sender, EventArgs e)
        {
            try
            {
                var mongoDBUserInfo = _mongoDbModel.FetchMongoDBUserInfo(_view.LogOnUserDetails);
                if (mongoDBUserInfo == null)
                    _view.ErrorMessage = "The MongoDB user details could not be read";
                _view.MongoDBUserInfo = mongoDBUserInfo;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to load the mongodb user details - Error message:{0}", ex.Message);
                _view.ShowMessage(ex.Message);
            }
        }

        private void LoadUUMDetails(object sender, EventArgs e)
        {
            try
            {
                // Read from the view rather than fetched here, so it reflects the last successful
                // MongoDB load.
                if (_view.MongoDBUserInfo == null)
                {
                    _view.ErrorMessage = "The UUM operator details could not be read without the MongoDB user details";
                    return;
                }
                IUumModel uumModel = new UumModel(_view.MongoDBUserInfo.ConnectionString);
                var uumUserInfo = uumModel.FetchUUMDetails();
                if (uumUserInfo == null)
                    _view.ErrorMessage = "The UUM operator details could not be read";
                _view.UUMUserInfo = uumUserInfo;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to load the uum operator details - Error message:{0}", ex.Message);
                _view.ShowMessage(ex.Message);
            }
        }

        private void ChangeRabbitMQPassword(object sender, EventArgs e)
        {
            _view.ErrorMessage = string.Empty;
            try
            {
                // The config file must be accessible before the password is changed.
                // DisableRemoteAccess and StopAndStartService run before
                // CheckRabbitMQConnectivity, so the check follows the restart.
                if (!_rabbitMQModel.GetRabbitMQconfigFileAccess())
                {
                    _view.ErrorMessage = "The RabbitMQ config file is missing or not accessible";
                    return;
                }
                if (!_rabbitMQModel.ChangePassword(_view.RabbitMQUserInfo, _view.LogOnUserDetails))
                {
                    _view.ErrorMessage = "The RabbitMQ password could not be changed";
                    return;
                }
                _rabbitMQModel.DisableRemoteAccess();
                _rabbitMQModel.StopAndStartService();
                if (!_rabbitMQModel.CheckRabbitMQConnectivity())
                {
                    _view.ErrorMessage = "The RabbitMQ user was not found after the password change";
                    return;
                }
                _view.ShowInfoMessage("The RabbitMQ password is changed");
                // Calls the load handler with the same arguments; it reports its own errors
                // separately from this change.
                LoadRabbitMQDetails(sender, e);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to change the rabbitmq password - Error message:{0}", ex.Message);
                _view.ShowMessage(ex.Message);
            }
        }

        private void ChangeMongoDBPassword(object sender, EventArgs e)
        {
            _view.ErrorMessage = string.Empty;
            try
            {
                if (!_mongoDbModel.GetMongoDbConfigFileAccess())
                {
                    _view.ErrorMessage = "The MongoDB config file is missing or not accessible";
                    return;
                }
                // SiPass services stop before the database password changes and start again only
                // after ChangePassword succeeds; if it returns false or throws, they stay stopped.
                _serviceStopStart.StopSiPassServices();
                if (!_mongoDbModel.ChangePassword(_view.MongoDBUserInfo, _view.LogOnUserDetails))
                {
                    _view.ErrorMessage = "The MongoDB password could not be changed";
                    return;
                }
                // The null-conditional lets an unloaded RabbitMQ panel pass null instead of
                // throwing.
                _serviceStopStart.StartSiPassServices(_view.RabbitMQUserInfo?.Username);
                _view.ShowInfoMessage("The MongoDB password is changed");
                LoadMongoDBDetails(sender, e);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to change the mongodb password - Error message:{0}", ex.Message);
                _view.ShowMessage(ex.Message);
            }
        }

        private void ChangeUUMPassword(object sender, EventArgs e)
        {
            _view.ErrorMessage = string.Empty;
            try
            {
                if (_view.MongoDBUserInfo == null)
                {
                    _view.ErrorMessage = "The UUM operator password could not be changed without the MongoDB user details";
                    return;
                }
                // A new UumModel is built per click from the connection string currently shown, so
                // a MongoDB change followed by its reload is picked up.
                IUumModel uumModel = new UumModel(_view.MongoDBUserInfo.ConnectionString);
                // Throws when the Tomcat service is not running, which ends the change before any
                // password is generated.
                uumModel.CheckApacheService();
                if (!uumModel.ChangePassword())
                {
                    _view.ErrorMessage = "The UUM operator password could not be changed";
                    return;
                }
                // Services restart only after the new password is stored; a false result skips the
                // restart.
                uumModel.RestartUUMRelatedServices();
                _view.ShowInfoMessage("The UUM operator password is changed");
                LoadUUMDetails(sender, e);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to change the uum operator password - Error message:{0}", ex.Message);
                _view.ShowMessage(ex.Message);
            }
        }
    }
}
