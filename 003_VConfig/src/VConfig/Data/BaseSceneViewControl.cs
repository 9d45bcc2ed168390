namespace VConfig.Data
{
    /// <summary>
    /// Base class for views bound to one scene. Subclasses override RefreshView, onSceneChanged and
    /// Activate; the bodies here do nothing.
    /// </summary>
    public class BaseSceneViewControl : BaseControl, ISceneViewControl, ISceneObserver
    {
        protected Scene scene;
        public virtual void SetScene(Scene in_scene)
        {
            UndoRedo.SetUndoObject(in_scene, null);
            Scene _old_scene = scene;
            scene = in_scene;
            // The field already holds the new scene when the hook runs, and the argument holds the
            // previous one. RefreshView runs last, so it draws the new scene.
            onSceneChanged(_old_scene);
            RefreshView();
        }
        public virtual void RefreshView()
        {
            // must be overwritten in inherited class
        }
        public virtual void onSceneChanged(Scene old_scene)
        {
            // empty function to be overwritten if needed
        }
        public virtual void Activate()
        {
            // must be overwritten in inherited class
        }
    }
}
